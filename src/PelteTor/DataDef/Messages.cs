namespace PelteTor.DataDef
{
    /// <summary>
    /// A message id (a localizer key) with the arguments that are formatted into its text.
    /// </summary>
    public class DisplayMsg
    {
        public DisplayMsg() { }

        public DisplayMsg(string id, params object[] args)
        {
            ID = id;
            Params = args.ToList();
        }

        public string ID { get; set; } = "";

        public List<object> Params { get; set; } = new();

        public override string ToString() => Params.Count == 0 ? ID : $"{ID}({string.Join(", ", Params)})";
    }

    /// <summary>
    /// Outcome of a service call: Result tells success, Msg what to show, Info free text.
    /// </summary>
    public class RespMsg
    {
        public RespMsg() { }

        public RespMsg(bool result, string id = "", params object[] args)
        {
            Result = result;
            Msg = new DisplayMsg(id, args);
            Info = Msg.ToString();
        }

        public bool Result { get; set; }

        public DisplayMsg Msg { get; set; } = new();

        public string Info { get; set; } = "";
    }

    /// <summary>
    /// Outcome of a start or stop request to the instrument.
    /// </summary>
    public class RunRespMsg : RespMsg
    {
        public RunRespMsg() { }

        public RunRespMsg(bool result, string id = "", params object[] args) : base(result, id, args) { }
    }
}

using PelteTor.DataDef;

namespace PelteTor.DataDef
{
    /// <summary>
    /// Shows titled messages to the user.
    /// </summary>
    public interface IMessageBox
    {
        void ShowError(string title, string message);

        void ShowInfo(string title, string message);

        void ShowWarning(string title, string message);
    }
}

namespace PelteTor.Common
{
    /// <summary>
    /// Static message entry point; forwards to the Handler the host sets, or to the log without one.
    /// </summary>
    public static class mMessageBox
    {
        public static IMessageBox? Handler { get; set; }

        public static void ShowInfo(string text)
        {
            if (Handler == null) Logger.Log.Info(text);
            else Handler.ShowInfo("Information", text);
        }

        public static void ShowWarning(string text)
        {
            if (Handler == null) Logger.Log.Warn(text);
            else Handler.ShowWarning("Warning", text);
        }
    }
}

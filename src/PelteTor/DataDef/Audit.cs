/*
 * Defines the audit record and its two classifying enums: who performed which operation in which
 * module, with a description, message id and network address.
 */
namespace PelteTor.DataDef
{
    /// <summary>
    /// One audit record, posted to the admin service.
    /// </summary>
    public class AuditMesg
    {
        public string SN { get; set; } = "";
        public AuditModule Module { get; set; }
        public AuditOperation Operation { get; set; }
        public string User { get; set; } = "";
        public string Description { get; set; } = "";
        public string MsgID { get; set; } = "";
        public string IP { get; set; } = "";
        /// <summary>
        /// Defaults to the local time when the object is created; a caller may set another.
        /// </summary>
        public DateTime LogTime { get; set; } = DateTime.Now;
    }

    public enum AuditModule
    {
        Method,
        File,
        SequnceSet,
        Language,
        AM_PRO,
        Data,
        DeviceStatus,
        ProductionEngineer,
        Report,
    }

    public enum AuditOperation
    {
        load,
        Upload,
        Export,
    }
}

using System.ComponentModel;

namespace PelteTor.DataDef
{
    /// <summary>
    /// UI languages; a member's name is its culture name with "-" written as "_".
    /// </summary>
    public enum LanguageDef
    {
        [Description("简体中文")]
        zh_CN,
        [Description("English")]
        en_US,
    }

    /// <summary>
    /// Severity of an instrument message, ordered so that a higher value is more severe.
    /// </summary>
    public enum ErrorType
    {
        Trivial,
        Warning,
        Error,
        Fatal,
    }

    /// <summary>
    /// Describes an enum member in English (the language-neutral text every caller without a
    /// language reads, as a plain Description) and in Chinese.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class LangDescAttribute(string english, string chinese) : DescriptionAttribute(english)
    {
        public string Chinese { get; } = chinese;
    }
}

// Stand-in for DevExpress.Utils: the display format of a tree list column.
namespace DevExpress.Utils
{
    public enum FormatType { None, Numeric, DateTime }

    public class FormatInfo
    {
        public FormatType FormatType { get; set; }
        public string FormatString { get; set; }

        public string Format(object value)
        {
            var formattable = value as System.IFormattable;
            if (FormatType != FormatType.None && formattable != null && !string.IsNullOrEmpty(FormatString))
                return formattable.ToString(FormatString, null);
            return value == null ? string.Empty : value.ToString();
        }
    }
}

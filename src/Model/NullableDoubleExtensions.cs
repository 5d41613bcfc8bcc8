/*
 * Formats a nullable number to one decimal, such as 55.27 as 55.3, or returns a placeholder when
 * it is null.
 */
namespace MtgaMod.Model
{
    public static class NullableDoubleExtensions
    {
        public static string ToText(this double? value)
        {
            return value.HasValue
                ? value.Value.ToString("F1")
                : "无";
        }
    }
}

/*
 * Immutable name and value pair; both are fixed at construction, and the name passed in replaces
 * the empty-string default even when it is null.
 */
namespace SoldeNia.Core.Desktop
{
    public class IOCParameter
    {
        public string ParameterName { get; } = string.Empty;

        public IOCParameter(string parameterName, object parameterValue)
        {
            ParameterName = parameterName;
            ParameterValue = parameterValue;
        }

        public object ParameterValue { get; }
    }
}

// Program: AppWinControl
// Purpose: Runs any App or Control inside a Form or Control or Window

using System.Windows.Forms;
using System.Security;
/// <summary>
/// Negative values are failures; 1 means the result is an object.
/// </summary>
public enum errorReturns
{
    RETURN_IS_OBJECT = 1,
    ASSEMBLY_NAME_INVALID = -1,
    METHOD_NOT_FOUND = -2,
    ASSEMBLY_NOT_FOUND = -3,
    NAMESPACE_CLASS_NOT_FOUND = -4,
    NAMESPACE_CLASS_FAILED = -5,
    DELEGATE_EXPORT_FAILED = -6,
    SHUTDOWN_FAILED = -7,
    DISPOSE_FAILED = -8,
    EVENT_HANDLERS_FAILED = -9,
    METHOD_FAILED = -10,
    OBJECT_NOT_FOUND = -11,

}
/// <summary>
/// Each value is a separate bit, so options can be combined with OR.
/// </summary>
public enum loadTypes
{
    ASSEMBLY = 0x0001,
    STRONG = 0x0002,
    VERSION = 0x0004,
    CULTURE = 0x0008,
    EVIDENCE = 0x0010,
    FILEPATH = 0x0020,
}
public struct windowRect
{
    public int left; public int top; public int right; public int bottom;
}

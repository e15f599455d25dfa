// Test data: a class that stands in the guest assembly's second module only.
namespace Guest
{
    public class Extra
    {
    }
}

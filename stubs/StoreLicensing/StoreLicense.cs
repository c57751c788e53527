// Stand-in for the app store's licence of a store build, which cannot be reached from here: it
// answers unpaid.
namespace StoreLicensing
{
    public static class StoreLicense
    {
        public static bool IsPaid => false;
    }
}

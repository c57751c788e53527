// Stand-in for the app store's licence of a store build, which cannot be reached from here: it
// answers unpaid. Only a test's own call sets it otherwise.
namespace StoreLicensing
{
    public static class StoreLicense
    {
        public static bool IsPaid { get; private set; }

        /// <summary>For tests: what the store answers.</summary>
        public static void SetPaidForTest(bool isPaid)
        {
            IsPaid = isPaid;
        }
    }
}

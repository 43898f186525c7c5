// Stand-in for the CAN I/O module (a device): it joins the virtual bus and answers what the tool sends.
namespace CanStandIns
{
    public static class IoModule
    {
        public static void EnsureStarted()
        {
        }
    }
}

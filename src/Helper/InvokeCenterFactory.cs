/*
 * Every call returns a new InvokeRestCenter as the IInvokeCenter implementation.
 */
namespace DordaVik.Helper
{
    public static class InvokeCenterFactory
    {
        public static IInvokeCenter create()
        {
            return new InvokeRestCenter();
        }
    }
}

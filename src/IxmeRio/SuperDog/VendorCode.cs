/*
 * Supplies the vendor code that MyDog.login passes to Dog.Login together with its scope.
 */
namespace IxmeRio.SuperDog
{
    public class VendorCode
    {
        private const string vendorCodeString = "YOUR_SUPERDOG_VENDOR_CODE";

        public static string Code
        {
            get
            {
                return vendorCodeString;
            }
        }
    }
}

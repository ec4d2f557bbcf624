/*
 * Logs in to a SuperDog key for one feature and reports whether a session is open. The returned
 * status is only logged, and the result comes from IsLoggedIn.
 */
using SuperDog;
using System;
using Community;


namespace IxmeRio.SuperDog
{
    public class MyDog
    {
        string scope = "<dogscope />";

        /// <summary>
        /// 登录
        /// </summary>
        public bool login(string name)
        {
            // Drops the first character and parses the rest, so "F12" gives feature 12. A
            // non-numeric remainder throws a FormatException.
            int feature = Convert.ToInt32(name.Substring(1, name.Length - 1));
            DogFeature dogFeature = DogFeature.Default;
            Dog dog = new Dog(new DogFeature(DogFeature.FromFeature(feature).Feature));
            DogStatus status = dog.Login(VendorCode.Code, scope);
            Log.Write("status::::" + status + "  特征值：" + feature);
            if (dog.IsLoggedIn())
            {
                return true;
            }
            else {
                return false;
            }
        }
    }
}

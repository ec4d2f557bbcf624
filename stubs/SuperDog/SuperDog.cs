// Stand-in for the SuperDog dongle API (dog_net_windows.dll): the dongle is a licence device
// and none is attached here, so every login answers "not found" and nothing is ever granted.
namespace SuperDog
{
    public enum DogStatus
    {
        StatusOk = 0,
        DogNotFound
    }

    public class DogFeature
    {
        public DogFeature(int feature)
        {
            Feature = feature;
        }

        public int Feature { get; }

        public static DogFeature Default
        {
            get { return new DogFeature(0); }
        }

        public static DogFeature FromFeature(int feature)
        {
            return new DogFeature(feature);
        }
    }

    public class Dog
    {
        public Dog(DogFeature feature)
        {
        }

        public DogStatus Login(string vendorCode, string scope)
        {
            return DogStatus.DogNotFound;
        }

        public bool IsLoggedIn()
        {
            return false;
        }
    }
}

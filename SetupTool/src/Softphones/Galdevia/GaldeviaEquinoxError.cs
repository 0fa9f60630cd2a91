/*
 * Holds an Equinox error reply; only errorCode is read, by ErrorMessageRecieved.
 */
namespace SetupTool.Softphones.Galdevia
{
    public class GaldeviaEquinoxError
    {
        public string displayMessage { get; set; }
        public int errorCode { get; set; }
        public string errorMessage { get; set; }
    }
}

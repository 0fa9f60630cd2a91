/*
 * Holds one registration entry, with a check on its connection and its IPUI.
 */
namespace DeviceDataProvider
{
    public class Registration
    {
        #region Members

        public string modelNamePP { get; set; }
        public string IPUI { get; set; }
        public bool isConnected { get; set; }

        #endregion

        /// <summary>
        /// True only when isConnected is set and IPUI is not that exact literal; a null IPUI counts
        /// as different and passes.
        /// </summary>
        public bool ConnectedAndHasIPUI()
        {
            return (isConnected && IPUI != "00-00-00-00-00");
        }
    }
}

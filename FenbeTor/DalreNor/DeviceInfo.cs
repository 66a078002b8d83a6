namespace DalreNor
{
    /// <summary>
    /// Structure to hold device properties in present format
    /// </summary>
    internal struct DeviceInfo
    {
        /// <summary>
        /// Every field except the two flags is preformatted display text, so values such as ramSize
        /// carry their units.
        /// </summary>
        public string osName;           // eg. Windows 7
        public string osVersion;        // eg. 1.0.1292.11
        public string deviceId;         // bfebfbff000206a7
        public string localIpAddr;      // 10.4.0.118
        public string appVersion;       // 1.2.1.21
        public string ramSize;          // 4162 MB
        public string displayResolution;  // 900x1600
        public bool activated;          // true - if app is activated
        public bool proxyUsed;          // true - if proxy is used
    }
}

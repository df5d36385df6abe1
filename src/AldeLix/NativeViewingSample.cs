namespace AldeLix
{
    // One piece of native playback, forwarded to the page's zcAnalytics.nativePlayback.
    public class NativeViewingSample
    {
        public string Type { get; set; } = "";
        public string Title { get; set; } = "";
        /// <summary>
        /// Watched seconds in this sample; zero for the one-off Play and Error markers.
        /// </summary>
        public double Seconds { get; set; }
        public bool Play { get; set; }
        public bool Error { get; set; }
    }
}

/*
 * Groups constants into small holders: caption hub addresses, silence-detector and token-refresh
 * timing, reconnection settings, per-operation error codes and the STT restart count. Each holder
 * only scopes values and has no instance state.
 */
namespace BRARIBEX.Speech
{
    class CaptionHubURL
    {
        /// <summary>
        /// These two are static fields, not const, so code can reassign them at run time, and every
        /// later reader then sees the new value.
        /// </summary>
        public static string GLOBAL_URL = "https://caption-hub.example:443";
        public static string CHINA_URL = "https://caption-hub-cn.example:443";
    }

    class SilenceDetectorTimeout
    {
        public const int NO_SPEAKING_TIMOUT_MS = 30000;         // 30 seconds no speaking (in check-point)
        public const int NO_RESPONSE_TIMEOUT_MS = 15000;        // 15 seconds no response after speaking
    }

    class TokenRefreshTolerance
    {
        /// <summary>
        /// Given in seconds, 3 * 60 = 180 s, unlike the millisecond values elsewhere in this file.
        /// </summary>
        public const long TOKEN_REFRESH_TIMEOUT_TOLERANCE_S = 3 * 60;           // 3 minutes before expire time
    }

    class ReconnectionConfig
    {
        public const int RECONN_ATTEMPTS = 0;                   // default: currently no reconnection
        public const int RECONN_DELAY_MS = 5 * 1000;            // 5 seconds delay time
    }

    /// <summary>
    /// Success is 0 and every failure code is negative, running from -2001 to -2014 with one code
    /// per operation.
    /// </summary>
    class ErrorCode
    {
        public const int Success = 0;
        public const int JoinRoomException = -2001;
        public const int LeaveRoomException = -2002;
        public const int EnableCaptionException = -2003;
        public const int DisableCaptionException = -2004;
        public const int GetRoomCaptionStatusException = -2005;
        public const int ChangeLocaleException = -2006;
        public const int StartMeetingException = -2007;
        public const int StopMeetingException = -2008;
        public const int SendCaptionException = -2009;
        public const int ConnectException = -2010;
        public const int RequestAzureTokenException = -2011;
        public const int InvalidInput = -2012;
        public const int SetCloudSSConfigException = -2013;
        public const int UpdateCloudSSStatusException = -2014;
    }

    class STTConfig
    {
        /// <summary>
        /// How many times onError restarts STT before the error is reported.
        /// </summary>
        public const int STT_ATTEMPTS = 5 ;
    }

}

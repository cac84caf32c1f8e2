/*
 * Connects a Unity client to a caption hub through a native client library and runs speech-to-text
 * for the local user, either with a local Azure Speech streaming recognizer or by streaming audio
 * to the hub when cloud speech is enabled. Callers construct the manager, set properties, call
 * init to create, connect and subscribe the native client, then joinRoom, enableCaption and
 * writeAudioData; leaveRoom and deInit undo these. Native events arrive in static callbacks that
 * share static state (mic, room caption status, speech configuration, recognizer) and reach the
 * instance through a GCHandle pointer. When local VAD is on, a background thread cuts pushed audio
 * into frames and starts or stops recognition on speech and silence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Text;

using AOT;

using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;

using Newtonsoft.Json;
using WebRtcVadSharp;

namespace BRARIBEX.Speech
{
    /// <summary>
    /// Most state is static, so every instance shares the same mic status, caption status,
    /// recognizer, speech configuration and listeners; only the native handle, VAD state and
    /// properties belong to an instance.
    /// </summary>
    public class CaptionAIManager
    {
        #region -------------public----------
        public delegate void captionListener(string eventName, Caption caption);
        /// <summary>
        /// thisPtr is the GCHandle pointer that init passes when it registers the callback, and the
        /// static handlers turn it back into the owning instance with GCHandle.FromIntPtr.
        /// </summary>
        public delegate void eventListener(string eventName, string data, IntPtr thisPtr);
        public delegate void errorEventListener(string eventName, string data);

        public delegate void meetingStatusListener(MeetingStatus status, MeetingStatusChangedReason reason, string meetingLanguage, bool isSingleLanguage);

        /// <summary>
        /// sendRemind raises code 0 when the no-speaking watchdog fires, and sendSTTStop raises
        /// code 1 just before it stops STT.
        /// </summary>
        public delegate void silenceDetectorListener(int eventCode);
        
        // only c dll interface
        [DllImport("caption-ai-client")]
        static extern private IntPtr CAC_createCaptionAIClient();

        /// <summary>
        /// Returns 0 on success; init treats any other value as a failed connect and returns it
        /// unchanged. The attempt count and delay come from ReconnectionConfig.
        /// </summary>
        [DllImport("caption-ai-client")]
        static extern private int CAC_connect(IntPtr caClient, string server_url, string uid, string name, string auth_key, string auth_value, string authType, int attempts, uint delay_ms);

        [DllImport("caption-ai-client")]
        static extern private bool CAC_isConnected(IntPtr caClient);
       
        [DllImport("caption-ai-client")]
        static extern private int CAC_joinRoom(IntPtr caClient, string rid);

        [DllImport("caption-ai-client")]
        static extern private int CAC_leaveRoom(IntPtr caClient);

        [DllImport("caption-ai-client")]
        static extern private void CAC_registerEventCb(IntPtr caClient, string eventName, eventListener eventCB, IntPtr thisPt);

        [DllImport("caption-ai-client")]
        static extern private void CAC_unregisterEventCb(IntPtr caClient, string eventName);

        [DllImport("caption-ai-client")]
        static extern private int CAC_enableCaption(IntPtr caClient, string locale);

        [DllImport("caption-ai-client")]
        static extern private int CAC_disableCaption(IntPtr caClient);

        [DllImport("caption-ai-client")]
        static extern private int CAC_sendMyCaption(IntPtr caClient, string jsonCaption);

        [DllImport("caption-ai-client")]
        static extern private void CAC_releaseCaptionAIClient(IntPtr caClient);

        [DllImport("caption-ai-client")]
        static extern private int CAC_changeLocale(IntPtr caClient, string locale);

        /// <summary>
        /// The string getters fill a caller-sized StringBuilder: callers size it from
        /// CAC_captionStatusLength or CAC_azureTokenLength and pass its Capacity as bufferLength.
        /// </summary>
        [DllImport("caption-ai-client")]
        static extern private int CAC_getLocales(IntPtr caClient, StringBuilder resultBuffer, int bufferLength);

        [DllImport("caption-ai-client")]
        static extern private int CAC_getHistory(IntPtr caClient, StringBuilder resultBuffer, int bufferLength);

        [DllImport("caption-ai-client")]
        static extern private int CAC_getCaptionStatus(IntPtr caClient, StringBuilder resultBuffer, int bufferLength);

        [DllImport("caption-ai-client")]
        static extern private int CAC_requestAzureToken(IntPtr caClient, StringBuilder resultBuffer, int bufferLength);

        /// <summary>
        /// Native code calls back into managed code through these Cdecl delegates, so each target
        /// is a static method marked MonoPInvokeCallback, as AOT builds need.
        /// </summary>
        [UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
        delegate void onConnectListener(string nsp);
        [DllImport("caption-ai-client")]
        static extern private void CAC_setOnConnectedCb(IntPtr caClient, onConnectListener eventCB);

        [UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
        delegate void onDisconnectListener(int type, string detail);
        [DllImport("caption-ai-client")]
        static extern private void CAC_setOnDisonnectedCb(IntPtr caClient, onDisconnectListener eventCB);
        
        [UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
        delegate void onConnectErrorListener(string jsonResult);
        [DllImport("caption-ai-client")]
        static extern private void CAC_setOnConnectErrorCb(IntPtr caClient, onConnectErrorListener eventCB);

        [DllImport("caption-ai-client")]
        static extern private int CAC_azureTokenLength();

        [DllImport("caption-ai-client")]
        static extern private int CAC_captionStatusLength();

        [DllImport("caption-ai-client")]
        static extern private int CAC_startMeeting(IntPtr caClient, string jsonMeetingConfig);

        [DllImport("caption-ai-client")]
        static extern private int CAC_stopMeeting(IntPtr caClient, string jsonMeetingConfig);

        [DllImport("caption-ai-client")]
        static extern private int CAC_sendAudioData(IntPtr caClient, string jsonAudioData);

        [DllImport("caption-ai-client")]
        static extern private int CAC_setCloudSSConfig(IntPtr caClient, string jsonConfig);

        [DllImport("caption-ai-client")]
        static extern private int CAC_updateCloudSSStatus(IntPtr caClient, string jsonStatus);
        #endregion

#region -------------common----------

        internal class VadConfig
        {
            public int SpeechDurationMs;
            public int SilenceDurationMs;
            public int CaptureFrameDurationMs;

            public VadConfig() { }
        }

        /// <summary>
        /// Read by native callbacks, the VAD thread and the mute methods; only UNMUTE lets STT
        /// start.
        /// </summary>
        static private MicStatus micStatus { get; set; }
        /// <summary>
        /// A value of 1 means captions are on in the room; any other value, including a non-zero
        /// error code stored from getRoomCaptionStatus in joinRoom, counts as off. It is updated by
        /// notifyCaptionStatus and by joinRoom.
        /// </summary>
        static private int roomCaptionStatus = 0;
        static private string captionUserId = "";
        static private string captionUserName = "";
        /// <summary>
        /// Key looked up in each caption's translation map in translation mode; enableCaption and
        /// changeLocale set it.
        /// </summary>
        static private string captionLocale;
        private string TAG = "CaptionAIManager";

        /// <summary>
        /// Zero means no native client: init creates one, and deInit and the finalizer release it
        /// and reset this to zero.
        /// </summary>
        private IntPtr caClient = IntPtr.Zero;

        /// <summary>
        /// Replaced as a whole on each notifyLocales event and may become null if the event data is
        /// a JSON null.
        /// </summary>
        static private List<string> roomLocales = new List<string>();

        /// <summary>
        /// Named servers that init uses when no explicit URL is given; an unknown name keeps the
        /// default chosen from the country code.
        /// </summary>
        private Dictionary<string, string> serverList = new Dictionary<string, string>(); 

        /// <summary>
        /// Exists only in local (non-cloud) mode. It is created lazily by updateSSConfiguration
        /// through STT_initialize, so STT_Start does nothing until a source language is set or a
        /// meeting status change configures speech.
        /// </summary>
        static private StreamingRecognizer streamingRecognizer;
        /// <summary>
        /// Shared with the static callbacks: onNotifyCaptionEvent reads its speech mode to decide
        /// how to filter captions.
        /// </summary>
        static SpeechConfiguration speechConfiguration;

        /// <summary>
        /// Key/value switches compared with checkProperty: "CloudSS", "VAD", "microphoneSource",
        /// "silenceDetector" and "enableSpeakStatusCaption" are read in this class.
        /// </summary>
        private readonly Properties properties;

        /// <summary>
        /// Set by enableCaption and cleared by disableCaption; while null, incoming captions are
        /// dropped before they are parsed.
        /// </summary>
        static captionListener captionEvent;
        static meetingStatusListener meetingStatusEvent;
        static errorEventListener errorEvent;

        // The native client keeps these callbacks, so the delegates are held here for the
        // life of the process instead of being collected.
        static onConnectListener connectEvent = onConnectEvent;
        static onDisconnectListener disconnectEvent = onDisconnectEvent;
        static onConnectErrorListener connectErrorEvent = onConnectErrorEvent;
        static eventListener notifyCaptionStatusEvent = onNotifyCaptionStatusEvent;
        static eventListener notifyLocalesEvent = onNotifyLocalesEvent;
        static eventListener notifyCaptionEvent = onNotifyCaptionEvent;
        static eventListener notifyMeetingStatusEvent = onNotifyMeetingStatusEvent;
        static eventListener notifySpeechServiceStatusEvent = onNotifySpeechServiceStatusEvent;
        static eventListener notifySpeechServiceErrorEvent = onNotifySpeechServiceErrorEvent;

        /// <summary>
        /// True when recognition runs on the hub: local recognizer calls become no-ops, and audio
        /// and mic status are sent to the hub instead. updateCloudSS sets it from the "CloudSS"
        /// property.
        /// </summary>
        static private bool cloudSS = false;
        /// <summary>
        /// Serializes starting and stopping the recognizer and the whole of updateSSConfiguration,
        /// so a reload can't interleave with a start from the VAD thread.
        /// </summary>
        static private object lockObj = new object();
        /// <summary>
        /// "auto" means translation with continuous language identification over every locale in
        /// sourceLangList; any other value pins one source locale.
        /// </summary>
        static private string sourceLang = "auto";
        /// <summary>
        /// These two mirror what updateSSConfiguration last wrote into speechConfiguration, and
        /// STT_config copies them back in during init.
        /// </summary>
        static private SpeechConfiguration.SpeechMode speechMode = SpeechConfiguration.SpeechMode.TRANSLATION;
        static private LID lidMode = LID.LID_CONTINUOUS;

        /// <summary>
        /// Sets up server names, VAD and a blank speech configuration but does not touch the native
        /// client; init does that.
        /// </summary>
        public CaptionAIManager()
        {
            properties = new Properties();
            // isSTTStarted is static, so constructing a second manager clears the started flag
            // shared with any first one.
            isSTTStarted = false;

            // Add server list.
            serverList.Add("dev-alpha", "https://203.0.113.10:443");
            serverList.Add("dev-bravo", "https://203.0.113.11:443");
            serverList.Add("dev-charlie", "https://203.0.113.12:443");
            serverList.Add("dev-delta", "https://203.0.113.13:443");
            serverList.Add("aws-dev", "https://203.0.113.14:443");
            serverList.Add("aws-mwc", "https://203.0.113.15:443");
            serverList.Add("stage-global", "https://caption-ai-stage.braribex.example:443");
            serverList.Add("stage-cn", "https://caption-ai-stage-cn.braribex.example:8443");
            serverList.Add("prod-global", "https://caption-ai.braribex.example:443");
            serverList.Add("prod-cn", "https://caption-ai-cn.braribex.example:443");


            // initial VAD
            vadConfig = new VadConfig();
            if (vadConfig != null)
            {
                // Defaults are 100 ms of speech to switch to speaking and 7000 ms of silence to
                // switch back.
                vadConfig.SpeechDurationMs = SpeechDurationMs;
                vadConfig.SilenceDurationMs = SilenceDurationMs;
                vadConfig.CaptureFrameDurationMs = CaptureFrameDurationMs;

            }
            // Created unsignalled: writeAudioData sets it after adding bytes, and the VAD thread
            // resets it once it has drained the buffer.
            audioDataReady = new ManualResetEvent(false);
            vad = new WebRtcVad();
            if (vad != null)
            {
                vad.OperatingMode = operationMode;
                vad.SampleRate = sampleRate;
                vad.FrameLength = frameLength;
                UnityLog.LogDebug("VAD: vad.OperatingMode " + vad.OperatingMode + " vad.SampleRate " + vad.SampleRate + " vad.FrameLength " + vad.FrameLength);
                // With 16 kHz and 10 ms frames, this yields 10 frames for the speech threshold
                // (100 / 10) and 700 for the silence threshold (7000 / 10).
                caculateVadMaxCount();
            }
            else
            {
                UnityLog.LogError("VAD initialized failed");
            }

            // init a speechConfiguration
            speechConfiguration = new SpeechConfiguration();
        }

        /// <summary>
        /// While init's GCHandle is allocated it keeps this object reachable, so the finalizer can
        /// run only after deInit frees the handle or if init never allocated it. The finalizer runs
        /// on the finalizer thread.
        /// </summary>
        ~CaptionAIManager()
        {
            if (caClient != IntPtr.Zero)
            {
                CAC_releaseCaptionAIClient(caClient);
                caClient = IntPtr.Zero;
            }

            if (vad != null)
            {
                vad.Dispose();
                vad = null;
            }

            if (Vadcts != null)
            {
                Vadcts.Dispose();
            }

            if (vadConfig != null)
            {
                vadConfig = null;
            }
        }

        #endregion

#region --------------Caption--------------
        /// <summary>
        /// Returns the native result, 0 for success, or ErrorCode.SendCaptionException if the call
        /// throws; speechEventHandler reports any non-zero result through errorEvent.
        /// </summary>
        private int sendCaption(string captionData)
        {
            try
            {
                int ret = CAC_sendMyCaption(caClient, captionData);
                if (ret != 0)
                    UnityLog.LogWarning("sendCaption - error: " + ret);
                return ret;
            }
            catch (Exception e)
            {
                UnityLog.LogError("sendCaption - exception: " + e);
                return ErrorCode.SendCaptionException;
            }
        }
        #endregion --------------Caption--------------
#region --------------init--------------
        /// <summary>
        /// Static and last-wins: the same listener gets disconnect, connect-error, speech-service,
        /// VAD no-data and recognizer errors.
        /// </summary>
        public void registerErrorEvent(errorEventListener error)
        {
            errorEvent = error;
        }
        /// <summary>
        /// URL choice, lowest to highest priority: the global URL, the China URL when countryCode
        /// is "cn" in any case, a serverList entry named by serverName, then a non-empty
        /// _serverUrl. For example, ("CN", "", "") connects to CHINA_URL. _serverUrl must not be
        /// null, since Equals is called on it.
        /// </summary>
        public int init(string uid, string userName, string viveToken, string countryCode, string authType, string serverName = "", string _serverUrl = "")
        {
            string serverUrl = CaptionHubURL.GLOBAL_URL;
            captionCountryCode = countryCode;
            if (isChina(captionCountryCode))
            {
                serverUrl = CaptionHubURL.CHINA_URL;
            }

            if (!_serverUrl.Equals(""))
            {
                serverUrl = _serverUrl;
            }
            else if (serverList.ContainsKey(serverName))
            {
                serverUrl = serverList[serverName];
            }
            UnityLog.LogInfo("init - server/country " + serverUrl + "/" + captionCountryCode);
            captionUserId = uid;
            captionUserName = userName;
            // A client left by an earlier init, such as one whose connect failed, is released
            // before it is replaced.
            if (caClient != IntPtr.Zero)
            {
                CAC_releaseCaptionAIClient(caClient);
            }
            // The connection callbacks are installed before connecting, so they are in place for
            // any event that the connect raises.
            caClient = CAC_createCaptionAIClient();
            CAC_setOnConnectedCb(caClient, connectEvent);
            CAC_setOnDisonnectedCb(caClient, disconnectEvent);
            CAC_setOnConnectErrorCb(caClient, connectErrorEvent);

           
            int ret;
            try
            {
                // On failure this returns before events are registered, watchdogs created or a
                // token fetched; the created client stays in caClient until the next init or
                // deInit releases it.
                ret = CAC_connect(caClient, serverUrl, uid, userName, "viveToken", viveToken, authType, ReconnectionConfig.RECONN_ATTEMPTS, ReconnectionConfig.RECONN_DELAY_MS);
                if (ret != 0)
                {
                    UnityLog.LogError("init - connect error:" + ret);
                    return ret;
                }
                else
                {
                    UnityLog.LogDebug("init - connect succeed");
                }
            }
            catch (Exception e)
            {
                UnityLog.LogError("init - connect exception: " + e);
                return ErrorCode.ConnectException;
            }

            // The handle is allocated once and reused across repeated init calls, and deInit frees
            // it. Its pointer is passed with each event registration below.
            if (!gcHandle.IsAllocated)
            {
                gcHandle = GCHandle.Alloc(this);
            }
            IntPtr thisPtr = GCHandle.ToIntPtr(gcHandle);
            CAC_registerEventCb(caClient, "notifyCaptionStatus", notifyCaptionStatusEvent, thisPtr);
            CAC_registerEventCb(caClient, "notifyLocales", notifyLocalesEvent, thisPtr);
            CAC_registerEventCb(caClient, "notifyCaption", notifyCaptionEvent, thisPtr);
            CAC_registerEventCb(caClient, "notifyMeetingStatus", notifyMeetingStatusEvent, thisPtr);
            CAC_registerEventCb(caClient, "notifySpeechServiceStatus", notifySpeechServiceStatusEvent, thisPtr);
            CAC_registerEventCb(caClient, "notifySpeechServiceError", notifySpeechServiceErrorEvent, thisPtr);
            // Both watchdogs exist only when "silenceDetector" is "enable"; everywhere else they
            // are used through ?. or null checks.
            if (properties.checkProperty("silenceDetector", "enable"))
            {
                UnityLog.LogDebug("init - initial remind watchdog");
                remindWatchdog = new SoftwareWatchdog(SilenceDetectorTimeout.NO_SPEAKING_TIMOUT_MS, sendRemind, "remind");

                UnityLog.LogDebug("init - initial stopSTTWatchdog watchdog");
                stopSTTWatchdog = new SoftwareWatchdog(SilenceDetectorTimeout.NO_RESPONSE_TIMEOUT_MS, sendSTTStop, "stopSTT");
            }

            // CloudSS is read again here, so the property must be set before init to decide
            // whether an Azure token is fetched. Any token failure is returned as
            // RequestAzureTokenException rather than the native code.
            updateCloudSS();
            if (!cloudSS)
            {
                if (requestAzureToken() != 0)
                {
                    return ErrorCode.RequestAzureTokenException;
                }
            }
           
            // STT_config must follow requestAzureToken, because the endpoint it builds uses the
            // service region that refreshToken just stored.
            STT_config();
            // The retry budget that onError draws on is refilled only here, once for each init.
            STTRetryCount = 0;
            // updateVadStatus also resets cloud VAD and, in cloud mode, pushes the full speech
            // configuration to the hub.
            updateVadStatus();
            updateSpeakStatusCaption();
            return 0;
        }

        [MonoPInvokeCallback(typeof(onConnectListener))]
        static void onConnectEvent(string nsp)
        {
            UnityLog.LogDebug("onConnectEvent: " + nsp);
        }

        /// <summary>
        /// As a static callback it can't reach the instance, so it only reports the disconnect and
        /// stops local STT, which does nothing in cloud mode.
        /// </summary>
        [MonoPInvokeCallback(typeof(onDisconnectListener))]
        static void onDisconnectEvent(int type, string detail)
        {
            UnityLog.LogWarning(string.Format("onDisconnectEvent - type: {0}, detail {1}", type, detail));
            if(errorEvent != null)
            {
                errorEvent("onDisconnect", string.Format("onDisconnect, type: {0}, detail {1}", type, detail));
            }
            STT_Stop();
        }

        /// <summary>
        /// Reports the parsed Reason, "unknown" if the JSON is null, or the exception text if
        /// parsing fails; nothing is retried here.
        /// </summary>
        [MonoPInvokeCallback(typeof(onConnectErrorListener))]
        static void onConnectErrorEvent(string jsonResult)
        {
            try
            {
                var response = JsonConvert.DeserializeObject<Response>(jsonResult);
                if(response != null)
                {
                    UnityLog.LogWarning("onConnectErrorEvent: " + response.Reason);
                    if(errorEvent != null)
                    {
                        errorEvent("onConnectError", "onConnectError: " + response.Reason);
                    }
                }
                else
                {
                    UnityLog.LogWarning("onConnectErrorEvent - response null" + jsonResult);
                    if (errorEvent != null)
                    {
                        errorEvent("onConnectError", "unknown");
                    }
                }
            }
            catch(Exception e)
            {
                UnityLog.LogError("onConnectError - exception: " + e);
                if (errorEvent != null)
                {
                    errorEvent("onConnectError exception", e.ToString());
                }
            }
        }

        /// <summary>
        /// The new status is stored before the mic check, so a status that arrives while muted is
        /// still in place when unMuteMicrophone or writeAudioData reads it.
        /// </summary>
        [MonoPInvokeCallback(typeof(eventListener))]
        static void onNotifyCaptionStatusEvent(string eventName, string data, IntPtr thisPtr){
            roomCaptionStatus = Int32.Parse(data);
            if (micStatus == MicStatus.UNMUTE)
            {
                // Local VAD starts STT at the next speech; without it nothing else would.
                CaptionAIManager instance = (CaptionAIManager)GCHandle.FromIntPtr(thisPtr).Target;
                if (roomCaptionStatus == 1 && instance.vadStatus == true && instance.CloudVADEnabled == false)
                {
                    UnityLog.LogDebug("onNotifyCaptionStatusEvent - STT_start (skip)");
                }
                else if (roomCaptionStatus == 1)
                {
                    UnityLog.LogInfo("onNotifyCaptionStatusEvent - STT_Start");
                    STT_Start();
                }
                else
                {
                    UnityLog.LogInfo("onNotifyCaptionStatusEvent - STT_Stop");
                    STT_Stop();
                }

            }
        }

        /// <summary>
        /// getRoomLocales hands out this list as is; a parse failure keeps the previous list.
        /// </summary>
        [MonoPInvokeCallback(typeof(eventListener))]
        static void onNotifyLocalesEvent(string eventName, string data, IntPtr thisPtr){
            try
            {
                UnityLog.LogDebug("onNotifyLocalesEvent: " + data);
                roomLocales = JsonConvert.DeserializeObject<List<string>>(data);
                if(roomLocales == null)
                {
                    UnityLog.LogWarning("onNotifyLocalesEvent - locales is null");
                }
            }
            catch(Exception e)
            {
                UnityLog.LogError("onNotifyLocalesEvent - exception: " + e);
            }
        }

        /// <summary>
        /// In translation mode a caption is forwarded only if its translation map has
        /// captionLocale, which enableCaption sets together with the listener; in transcription
        /// mode every caption is forwarded. Parse or lookup errors are logged and the caption is
        /// dropped.
        /// </summary>
        [MonoPInvokeCallback(typeof(eventListener))]
        static void onNotifyCaptionEvent(string eventName, string data, IntPtr thisPtr){
            if(captionEvent == null)
            {
                return;
            }
            try
            {
                Caption caption = JsonConvert.DeserializeObject<Caption>(data);
                if (caption == null)
                {
                    UnityLog.LogWarning("onNotifyCaptionEvent: caption is null");
                    return;
                }

                /* clarification:
                 * 1. translate: check if contains translate for captionLocale
                 * 2. Transcribe: transcribe of same source as captionLocale
                 */
                if (speechConfiguration.getSpeechMode() == SpeechConfiguration.SpeechMode.TRANSLATION)
                {
                    if (!caption.translation.ContainsKey(captionLocale))
                    {
                        UnityLog.LogWarning("onNotifyCaptionEvent - no caption of locale " + captionLocale);
                        return;
                    }
                }


                 if (speechConfiguration.getSpeechMode() == SpeechConfiguration.SpeechMode.TRANSLATION)
                {
                    UnityLog.LogDebug(string.Format("onNotifyCaptionEvent - uid = {0}, translated text = {1}", caption.uid, caption.translation[captionLocale]));
                }
                else if(speechConfiguration.getSpeechMode() == SpeechConfiguration.SpeechMode.TRANSCRIPTION)
                {
                    UnityLog.LogDebug(string.Format("onNotifyCaptionEvent - uid = {0}, transcribe text = {1}", caption.uid, caption.text));
                }
                if (captionEvent != null)
                {
                    captionEvent(eventName, caption);
                }
            }
            catch(Exception e)
            {
                UnityLog.LogError("onNotifyCaptionEvent - exception: " + e);
            }
        }

        /// <summary>
        /// Without a registered meeting status listener this returns at once, so the speech mode
        /// switch below also happens only after registerMeetingStatusListener.
        /// </summary>
        [MonoPInvokeCallback(typeof(eventListener))]
        static void onNotifyMeetingStatusEvent(string eventName, string data, IntPtr thisPtr)
        {
            if (meetingStatusEvent == null)
            {
                return;
            }
            try
            {
                MeetingStatusNotification notification = JsonConvert.DeserializeObject<MeetingStatusNotification>(data);
                if (notification == null)
                {
                    UnityLog.LogWarning("onNotifyMeetingStatusEvent - status is null");
                    return;
                }
                UnityLog.LogInfo(string.Format("onNotifyMeetingStatusEvent - meeting status = {0}, reason = {1}, language = {2}, isSingleLanguage = {3}", notification.status, notification.reason, notification.meetingLanguage, notification.isSingleLanguage));
                CaptionAIManager instance = (CaptionAIManager)GCHandle.FromIntPtr(thisPtr).Target;

                // In cloud mode only the local configuration changes, which makes
                // onNotifyCaptionEvent stop requiring a translation in single-language meetings;
                // nothing is sent to the hub here.
                if (cloudSS)
                {
                    // cloudSS: update notifyMeetingStatusEvent
                    UnityLog.LogDebug("Meeting runs in cloudSS, do not need to update SS config.");
                    if (notification.isSingleLanguage)
                    {
                        if (notification.status == MeetingStatus.STARTED)
                        {
                            speechConfiguration.setTranscriptionLanguage(notification.meetingLanguage);
                            speechConfiguration.setSpeechMode(SpeechConfiguration.SpeechMode.TRANSCRIPTION);
                        }
                        else
                        {
                            speechConfiguration.setSpeechMode(SpeechConfiguration.SpeechMode.TRANSLATION);
                        }
                    }
                }
                else if (notification.isSingleLanguage)
                {
                    // Create a background task to update SS configuration
                    Task.Run(() =>
                    {
                        if (notification.status == MeetingStatus.STARTED)
                        {
                            UnityLog.LogInfo("Meeting starts, switchs to transcription.");
                            instance.updateSSConfiguration(notification.meetingLanguage, SpeechConfiguration.SpeechMode.TRANSCRIPTION);
                        }
                        else if(notification.status == MeetingStatus.STOPPED)
                        {
                            UnityLog.LogInfo("Meeting stops, switchs to translation.");
                            // Going back to translation reuses sourceLang, the translation source
                            // recorded by the last updateSSConfiguration call.
                            instance.updateSSConfiguration(CaptionAIManager.sourceLang, SpeechConfiguration.SpeechMode.TRANSLATION);
                        }
                        else
                        {
                            UnityLog.LogInfo("Meeting starts, stay at translation.");
                        }
                    });
                }

                if (meetingStatusEvent != null)
                {
                    meetingStatusEvent(notification.status, notification.reason, notification.meetingLanguage, notification.isSingleLanguage);
                }
            }
            catch (Exception e)
            {
                UnityLog.LogError("onNotifyMeetingStatusEvent - exception: " + e);
            }
        }

        /// <summary>
        /// Data "1" maps to START and any other integer to STOP; non-numeric data is logged and
        /// ignored.
        /// </summary>
        [MonoPInvokeCallback(typeof(eventListener))]
        static void onNotifySpeechServiceStatusEvent(string eventName, string data, IntPtr thisPtr)
        {
            if (sttStatusEvent == null)
            {
                return;
            }
            try
            {
                var isSTTStart = Int32.Parse(data) == 1;
                UnityLog.LogInfo("onNotifySpeechServiceStatusEvent - " + ((isSTTStart) ? "STT_START" : "STT_STOP"));
                sttStatusEvent((isSTTStart) ? SttStatus.START : SttStatus.STOP);
            }
            catch (Exception e)
            {
                UnityLog.LogError("onNotifySpeechServiceStatusEvent - exception: " + e);
            }
        }

        /// <summary>
        /// The parsed error is used only for logging; the listener receives the raw JSON, and a
        /// JSON null is dropped.
        /// </summary>
        [MonoPInvokeCallback(typeof(eventListener))]
        static void onNotifySpeechServiceErrorEvent(string eventName, string data, IntPtr thisPtr)
        {
            if (errorEvent == null)
            {
                return;
            }
            try
            {
                var notification = JsonConvert.DeserializeObject<AzureErrorRSP>(data);
                if (notification == null)
                {
                    UnityLog.LogError("onNotifySpeechServiceErrorEvent - status is null");
                    return;
                }
                UnityLog.LogError(string.Format("onNotifySpeechServiceErrorEvent - erroe code={0}, error detail={1}", notification.Code, notification.ErrorDetails));
                if (errorEvent != null)
                {
                    errorEvent("Speech SDK error", data);
                }
            }
            catch (Exception e)
            {
                UnityLog.LogError("onNotifySpeechServiceErrorEvent - exception: " + e);
            }
        }

        #endregion --------------init--------------

#region ------------deInit-----------

        /// <summary>
        /// Teardown order matters: the VAD thread stops first so it can't start STT again, the
        /// recognizer goes next, events are unregistered before the client is released, and the
        /// GCHandle is freed last so no callback gets a freed pointer.
        /// </summary>
        public int deInit(){
            UnityLog.LogInfo("deInit");

            // A VAD thread still running from a room that was not left is stopped first.
            lock (this)
            {
                Vadcts?.Cancel();
                vadThread?.Join();
                vadThread = null;
            }
            // Does nothing in cloud mode, where no local recognizer exists.
            STT_deinitialize();
            CAC_unregisterEventCb(caClient, "notifyCaptionStatus");
            CAC_unregisterEventCb(caClient, "notifyLocales");
            CAC_unregisterEventCb(caClient, "notifyCaption");
            CAC_unregisterEventCb(caClient, "notifyMeetingStatus");
            CAC_unregisterEventCb(caClient, "notifySpeechServiceStatus");
            CAC_unregisterEventCb(caClient, "notifySpeechServiceError");

            if (caClient != IntPtr.Zero)
            {
                CAC_releaseCaptionAIClient(caClient);
                caClient = IntPtr.Zero;
            }
            // Stopping the watchdogs here keeps reminders from firing after teardown.
            remindWatchdog?.stop();
            stopSTTWatchdog?.stop();

            if (gcHandle.IsAllocated)
            {
                gcHandle.Free();
            }
            return 0;
        }
        #endregion ------------deInit-----------

#region ------------STT Control------------

        /// <summary>
        /// The check and set of isSTTStarted are done under lockObj, so concurrent callers (the VAD
        /// thread, native callbacks, unMuteMicrophone) start the recognizer at most once. It does
        /// nothing without a recognizer, and only the no-speaking watchdog is started; sendRemind
        /// starts the other.
        /// </summary>
        static void STT_Start()
        {
            UnityLog.LogInfo("STT_Start");

            if (!cloudSS)
            {
                lock (lockObj)
                {
                    if (streamingRecognizer != null && isSTTStarted == false)
                    {
                        isSTTStarted = true;
                        streamingRecognizer.Start();
                        if (sttStatusEvent != null)
                        {
                            sttStatusEvent(SttStatus.START);
                        }
                        remindWatchdog?.start();
                    }
                }
            }

        }

        /// <summary>
        /// Guarded by lockObj like STT_Start; the lock is reentrant, so updateSSConfiguration may
        /// call it while already holding that lock. Both watchdogs are paused so no reminder fires
        /// while STT is stopped.
        /// </summary>
        static void STT_Stop()
        {
            UnityLog.LogInfo("STT_Stop");

            if (!cloudSS)
            {
                lock (lockObj)
                {
                    if (streamingRecognizer != null && isSTTStarted == true)
                    {
                        streamingRecognizer.Stop();
                        isSTTStarted = false;
                        if (sttStatusEvent != null)
                        {
                            sttStatusEvent(SttStatus.STOP);
                        }
                        remindWatchdog?.pause();
                        stopSTTWatchdog?.pause();
                    }
                }
            }


        }

        /// <summary>
        /// Called by updateSSConfiguration while it holds lockObj. The new recognizer is built from
        /// the current speechConfiguration and left stopped; the next STT_Start, such as the next
        /// speech frame, starts it.
        /// </summary>
        void STT_reinitialize()
        {
            UnityLog.LogInfo("STT_reinitialize");

            if (!cloudSS)
            {
                UnityLog.LogWarning("STT_reinitialize cloudSS disable");
                STT_deinitialize();
                STT_initialize();
            }
        }

        /// <summary>
        /// The two arrays are listed in matching order (zh-TW with zh-Hant, en-US with en, and so
        /// on), each with nine entries.
        /// </summary>
        void STT_config()
        {
            string[] sourceLangList = { "zh-TW", "zh-CN", "en-US", "ar-SA", "de-DE", "es-ES", "fr-FR", "ja-JP", "ko-KR" };
            string[] targetLangList = { "zh-Hant", "zh-Hans", "en", "ar", "de", "es", "fr", "ja", "ko" };

            speechConfiguration.setTranscriptionLanguages(sourceLangList);
            speechConfiguration.setTranslationSourceLanguages(sourceLangList);
            speechConfiguration.setTranslationTargetLanguages(targetLangList);
            speechConfiguration.setSpeechMode(speechMode);
            // writeAudioData and updateVadStatus act only when this property is "pushStream".
            speechConfiguration.setMicrophoneSource(properties.getProperty("microphoneSource"));
            speechConfiguration.setAzureLidMode(lidMode);

            speechConfiguration.setPhraseList(new List<string> { "VIVE", "VIVERSE", "VIVERSE for Business", "G REIGNS", "BRARIBEX VIVE", "BRARIBEX VIVERSE", "BRARIBEX VIVERSE for Business", "BRARIBEX G REIGNS" });
            // SDK would overwrite this when initialize.
            if (!cloudSS)
            {
                // The recognition host depends on the country code given to init; cloud mode skips
                // this and uses speechProvider, which setCloudSSSpeechProvider can change.
                if (isChina(captionCountryCode))
                {
                    string endPoint = "wss://" + speechConfiguration.getAzureServiceRegion() + ".stt.speech.azure.cn/speech/universal/v2";
                    speechConfiguration.setEndPoint(endPoint);
                }
                else
                {
                    string endPoint = "wss://" + speechConfiguration.getAzureServiceRegion() + ".stt.speech.microsoft.com/speech/universal/v2";
                    speechConfiguration.setEndPoint(endPoint);
                }

                speechConfiguration.setSpeechProvider(SpeechConfiguration.SpeechProvider.MICROSOFT_AZURE);
            }
            else
            {
                speechConfiguration.setSpeechProvider(speechProvider);
            }

        }

        /// <summary>
        /// The event handler keeps this instance so that onError can call STT_Restart and read
        /// STTRetryCount.
        /// </summary>
        void STT_initialize()
        {
            if (!cloudSS)
            {
                streamingRecognizer = new StreamingRecognizer();
                UnityLog.LogDebug("STT_initialize - SDK version " + streamingRecognizer.GetVersion());

                streamingRecognizer.initialize(speechConfiguration);

                streamingRecognizer.SetEventListener(new speechEventHandler(this));
            }
        }

        /// <summary>
        /// It stops a running recognizer directly instead of through STT_Stop, so no STOP status is
        /// raised and the watchdogs are not paused.
        /// </summary>
        void STT_deinitialize()
        {
            if (!cloudSS)
            {
                if (streamingRecognizer != null)
                {
                    if (isSTTStarted == true)
                    {
                        streamingRecognizer.Stop();
                        isSTTStarted = false;
                    }
                    streamingRecognizer.deInitialize();
                    streamingRecognizer = null;
                }
            }
        }

        #endregion ------------STT Control------------

#region ------------Room Control-----------

        /// <summary>
        /// A failed native join returns its code before any VAD thread or STT starts.
        /// </summary>
        public int joinRoom(string rid)
        {
            try
            {
                int ret = CAC_joinRoom(caClient, rid);
                if (ret != 0)
                {
                    UnityLog.LogError("joinRoom - error: " + ret);
                    return ret;
                }
            }
            catch (Exception e)
            {
                UnityLog.LogError("joinRoom - exception: " + e);
                return ErrorCode.JoinRoomException;
            }

            if ((vadStatus == true) && (CloudVADEnabled == false))
            {
                lock (this)
                {
                    // The null check under lock(this) keeps repeated joins from starting a second
                    // VAD thread; each new thread gets a fresh CancellationTokenSource.
                    if (vadThread == null)
                    {
                        Vadcts = new CancellationTokenSource();
                        vadThread = new Thread(() => processAudioData(Vadcts.Token));
                        UnityLog.LogWarning("joinRoom - start vadThread");
                        vadThread.Start();
                    }
                }
            }

            // The status is queried synchronously so STT can start at once, without waiting for a
            // notifyCaptionStatus event. Unlike that event and unMuteMicrophone, this path starts
            // STT even when local VAD is on.
            roomCaptionStatus = getRoomCaptionStatus();
            if (roomCaptionStatus == 1 && (micStatus == MicStatus.UNMUTE))
            {
                // openn streamingRecog
                UnityLog.LogWarning("joinRoom - STT_Start");
                STT_Start();
            }
            else
            {
                UnityLog.LogDebug("joinRoom - without STT_start, caption status: " + roomCaptionStatus + ", microphone status: " + micStatus);
            }
            return 0;
        }

        /// <summary>
        /// STT stops before the VAD thread is joined. The thread waits at most 1000 ms per loop, so
        /// Join blocks for about a second at most; vadThread is cleared in finally so a later
        /// joinRoom can start a new thread. The thread is joined here only if VAD is still on;
        /// deInit cancels it in any case.
        /// </summary>
        public int leaveRoom()
        {
            UnityLog.LogInfo("leaveRoom");
            STT_Stop();
            if ((vadStatus == true) && (CloudVADEnabled == false))
            {
                lock (this)
                {
                    if (vadThread != null)
                    {
                        try
                        {
                            Vadcts.Cancel();
                            vadThread.Join();
                        }
                        finally
                        {
                            vadThread = null;
                        }
                    }
                }
            }
            try
            {
                int ret = CAC_leaveRoom(caClient);
                if (ret != 0)
                {
                    UnityLog.LogError("leaveRoom - error: " + ret);
                }
                return ret;
            }
            catch (Exception e)
            {
                UnityLog.LogError("leaveRoom - exception: " + e);
                return ErrorCode.LeaveRoomException;
            }
        }
        #endregion ------------Room Control-----------
#region ------------Caption-----------
       
        /// <summary>
        /// The locale and listener are stored before the native call, so they stay set even when
        /// the call fails.
        /// </summary>
        public int enableCaption(string locale, captionListener caption)
        {
            captionLocale = locale;
            captionEvent = caption;
            try
            {
                int ret = CAC_enableCaption(caClient, locale);
                if (ret != 0)
                {
                    UnityLog.LogError("enableCaption - error: " + ret);
                }
                return ret;
            }
            catch (Exception e)
            {
                UnityLog.LogError("enableCaption - exception: " + e);
                return ErrorCode.EnableCaptionException;
            }
        }

        /// <summary>
        /// The listener is cleared first, so no caption is delivered once this begins, even if the
        /// native call fails.
        /// </summary>
        public int disableCaption()
        {
            captionEvent = null;
            try
            {
                int ret = CAC_disableCaption(caClient);
                if (ret != 0)
                {
                    UnityLog.LogError("disableCaption - error: " + ret);
                }
                return ret;
            }
            catch (Exception e)
            {
                UnityLog.LogError("disableCaption - exception: " + e);
                return ErrorCode.DisableCaptionException;
            }
        }

        #endregion ------------Caption-----------
#region ------------Getter------------

        private List<string> getRoomLocales()
        {
            return roomLocales;
        }

        private string getCaptionHistory()
        {
            return "TBD";
        }

        /// <summary>
        /// The native call fills the buffer with a JSON Response whose Result is parsed as an
        /// integer, so Result "1" returns 1. A native failure returns its own code and an exception
        /// returns GetRoomCaptionStatusException; joinRoom stores either as the caption status.
        /// </summary>
        private int getRoomCaptionStatus(){
            try
            {
                StringBuilder resultBuffer = new StringBuilder(CAC_captionStatusLength());
                int ret = CAC_getCaptionStatus(caClient, resultBuffer, resultBuffer.Capacity);
                if (ret != 0)
                {
                    UnityLog.LogError("getRoomCaptionStatus - error: " + ret);
                    return ret;
                }

                var response = JsonConvert.DeserializeObject<Response>(resultBuffer.ToString());
                UnityLog.LogDebug("getRoomCaptionStatus - result: " + response.Result);
                return Int32.Parse(response.Result);
            }
            catch (Exception e)
            {
                UnityLog.LogError("getRoomCaptionStatus - exception: " + e);
                return ErrorCode.GetRoomCaptionStatusException;
            }
        }
      

        #endregion ------------Getter------------

#region ------------Setter------------

        /// <summary>
        /// captionLocale changes before the native call, so caption filtering uses the new locale
        /// at once, whatever the call returns.
        /// </summary>
        public int changeLocale(string locale)
        {
            UnityLog.LogDebug("changeLocale: " + locale + ".");
            captionLocale = locale;
            try
            {
                int ret = CAC_changeLocale(caClient, locale);
                if (ret != 0)
                {
                    UnityLog.LogError("changeLocale - error: " + ret);
                }
                return ret;
            }
            catch (Exception e)
            {
                UnityLog.LogError("changeLocale - exception: " + e);
                return ErrorCode.ChangeLocaleException;
            }
        }
        
        /// <summary>
        /// Format "o" of a local time yields ISO 8601 with the local offset,
        /// "yyyy-MM-ddTHH:mm:ss.fffffff+hh:mm".
        /// </summary>
        internal static string toLocalIso8601(DateTime dateTime)
        {
            // DateTime.Now is already local, so ToLocalTime leaves it unchanged; a Utc or
            // Unspecified value is treated as UTC and converted.
            return dateTime.ToLocalTime().ToString("o");
        }

        #endregion ------------Setter------------

        /// <summary>
        /// "CN", "cn" and "Cn" all count; null or empty gives false.
        /// </summary>
        private bool isChina(string countryCode)
        {
            if (String.IsNullOrEmpty(countryCode)) { return false; }
            if (countryCode.ToLower() == "cn"){
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the starting state only: unlike the mute methods it neither starts nor stops STT,
        /// and it informs the hub only in cloud mode.
        /// </summary>
        public void setupMicrophone(MicStatus initMicState)
        {
            micStatus = initMicState;
            UnityLog.LogDebug(string.Format("setupMicrophone - set micStatus to {0}", micStatus));
            
            if (cloudSS)
            {
                updateCloudSSStatus();
            }

        }

        /// <summary>
        /// In cloud mode the hub is told first; STT_Stop then does nothing there, and in local mode
        /// it stops the recognizer and pauses both watchdogs.
        /// </summary>
        public void muteMicrophone(){
            micStatus = MicStatus.MUTE;
            UnityLog.LogDebug(string.Format("muteMicrophone - set micStatus to {0}", micStatus));

            if (cloudSS)
            {
                updateCloudSSStatus();
            }

            STT_Stop();
        }

        /// <summary>
        /// With local VAD, unmuting does not start STT: the next detected speech frame starts it in
        /// processSpeech. Without it, unmuting starts STT while the room has captions on.
        /// </summary>
        public void unMuteMicrophone(){
            micStatus = MicStatus.UNMUTE;
            UnityLog.LogDebug(string.Format("unMuteMicrophone - set micStatus to {0}", micStatus));

            if (cloudSS)
            {
                updateCloudSSStatus();
            }

            // roomCaptionStatus here is the last value stored by joinRoom or notifyCaptionStatus.
            if (roomCaptionStatus == 1 && (vadStatus == true) && (CloudVADEnabled == false))
            {
                UnityLog.LogDebug("unMuteMicrophone - CaptionStatus is ENABLE, start STT (skip)");
            }
            else if (roomCaptionStatus == 1)
            {
                UnityLog.LogInfo("unMuteMicrophone - CaptionStatus is ENABLE, start STT");
                STT_Start();
            }
            else
            {
                UnityLog.LogWarning("unMuteMicrophone - CaptionStatus is DISABLE");
            }
        }

#region Token control
        /// <summary>
        /// The token is stored as the Azure subscription key along with its region; the log masks
        /// the token.
        /// </summary>
        void refreshToken(string token, string region)
        {
            UnityLog.LogDebug("refreshToken");

            if (speechConfiguration != null)
            {
                UnityLog.LogDebug("refreshToken - set Token " + "*****" + " region " + region);
                speechConfiguration.setAzureSubscriptionKey(token);
                speechConfiguration.setAzureServiceRegion(region);
            }
            else
            {
                UnityLog.LogError("refreshToken - speechConfiguration is null");
            }
        }

        /// <summary>
        /// On success the buffer holds a JSON array whose first element is the token and second the
        /// region; an array with fewer than two elements throws, and that is returned as
        /// RequestAzureTokenException.
        /// </summary>
        int requestAzureToken()
        {
            try
            {
                StringBuilder resultBuffer = new StringBuilder(CAC_azureTokenLength());
                int ret = CAC_requestAzureToken(caClient, resultBuffer, resultBuffer.Capacity);
                if (ret == 0)
                {
                    var resultArr = JsonConvert.DeserializeObject<ResponseArray>(resultBuffer.ToString());
                    refreshToken(resultArr.Result[0], resultArr.Result[1]);
                }
                else
                {
                    UnityLog.LogError("requestToken - error: " + ret);
                }
                return ret;
            }
            catch (Exception e)
            {
                UnityLog.LogError("requestAzureToken - exception: " + e);
                return ErrorCode.RequestAzureTokenException;
            }
        }

        #endregion  Token control

#region Silence detector
        /// <summary>
        /// Tells the listener the user has gone quiet (code 0) and arms the second watchdog; if
        /// replyActive does not pause it within NO_RESPONSE_TIMEOUT_MS, sendSTTStop runs.
        /// </summary>
        static void sendRemind()
        {
            UnityLog.LogDebug("sendRemind");
            if (remindEvent != null)
            {
                remindEvent(0);
            }

            if (stopSTTWatchdog != null)
            {
                stopSTTWatchdog.start();
            }
        }
        
        /// <summary>
        /// Code 1 tells the listener that STT is stopping for lack of reply; STT_Stop then pauses
        /// both watchdogs.
        /// </summary>
        static void sendSTTStop()
        {
            UnityLog.LogDebug("sendSTTStop");
            if (remindEvent != null)
            {
                remindEvent(1);
            }
            STT_Stop();
        }

        /// <summary>
        /// The reply to a reminder always disarms the stop watchdog; true rearms the no-speaking
        /// watchdog, and false stops STT at once.
        /// </summary>
        public void replyActive(bool active)
        {
            UnityLog.LogDebug(string.Format("replyActive: {0}", active));

            if (stopSTTWatchdog != null)
            {
                stopSTTWatchdog.pause();
            }

            if (active)
            {
                remindWatchdog?.start();
            }
            else
            {
                STT_Stop();
            }
            
        }

        public void registerSilenceDetectorEvent(silenceDetectorListener remind)
        {
            remindEvent = remind;
        }
#endregion Silence detector

        //=========================== VAD =============================
#region  VAD
        private void processSpeech(byte[] frame)
        {
            // Receives a confirmed speech frame. In SDK mode the frame is written before STT is
            // started, so the first frame after a stop may be written to a recognizer that is not
            // yet running; while the mic is muted it is dropped and STT stays off. In cloud mode
            // each frame is sent to the hub as JSON.
            if (!cloudSS)
            {
                if (micStatus != MicStatus.UNMUTE)
                {
                    return;
                }
                // Read once: a meeting status change may reload the recognizer meanwhile.
                streamingRecognizer?.write(frame);
                if (isSTTStarted == false)
                {
                    UnityLog.LogInfo("processSpeech - STT control, speaking, STT stop -> start");
                    STT_Start();
                }
            }
            else
            {
                // Json.NET writes a byte array as a Base64 string, so the hub receives
                // {"audioData":"<base64>"} for each frame.
                string jsonAudioData = JsonConvert.SerializeObject(new { audioData = frame });
                CAC_sendAudioData(caClient, jsonAudioData);
            }
        }

        /// <summary>
        /// Called for every non-speech frame, so it has to be cheap; the isSTTStarted check turns
        /// repeat calls into no-ops, and cloud mode ignores it.
        /// </summary>
        private void processSilence()
        {
            if (!cloudSS)
            {
                if (isSTTStarted == true)
                {
                    UnityLog.LogInfo("processSilence - STT control, silence, STT start -> stop");
                    STT_Stop();
                }
            }
        }

        /// <summary>
        /// The casts map these enums to the library's enums by numeric value, in both directions.
        /// </summary>
        public VadOperatingMode getVadConfigOperationMode()
        {

            return (VadOperatingMode)vad.OperatingMode;
        }

        public void setVadConfigOperationMode(VadOperatingMode vadOperatingMode)
        {
            vad.OperatingMode = (OperatingMode)vadOperatingMode;

            UnityLog.LogDebug(string.Format("setVadConfigOperationMode - vadOperatingMode = {0}, vad.OperatingMode = {1}",
                vadOperatingMode, vad.OperatingMode));
        }

        public VadSampleRate getVadConfigSampleRate()
        {
            return (VadSampleRate)vad.SampleRate;
        }

        /// <summary>
        /// Frame duration in ms does not depend on the rate: at 8 kHz and 10 ms a frame is 80
        /// samples at 8 per ms, still 10 ms, so the thresholds stay the same; only the frame byte
        /// size changes.
        /// </summary>
        public void setVadConfigSampleRate(VadSampleRate vadSampleRate)
        {
            vad.SampleRate = (SampleRate)vadSampleRate;
            UnityLog.LogDebug(string.Format("setVadConfigSampleRate - vadSampleRate = {0}, vad.SampleRate = {1}",
                vadSampleRate, vad.SampleRate));
            caculateVadMaxCount();
        }

        public VadFrameLength getVadConfigFrameLength()
        {
            return (VadFrameLength)vad.FrameLength;
        }

        /// <summary>
        /// At 30 ms frames the thresholds become 100 / 30 = 3 speech frames and 7000 / 30 = 233
        /// silence frames, truncated by integer division.
        /// </summary>
        public void setVadConfigFrameLength(VadFrameLength vadFrameLength)
        {
            vad.FrameLength = (FrameLength)vadFrameLength;
            UnityLog.LogDebug(string.Format("setVadConfigFrameLength - vadFrameLength = {0}, vad.FrameLength = {1}",
                vadFrameLength, vad.FrameLength));
            caculateVadMaxCount();
        }

        public int getVadSpeechDurationMs()
        {
            return vadConfig.SpeechDurationMs;
        }

        /// <summary>
        /// A duration shorter than one frame gives a threshold of 0, so a single voiced frame
        /// switches to speaking; the silence setter behaves the same way.
        /// </summary>
        public void setVadSpeechDurationMs(int duration)
        {
            vadConfig.SpeechDurationMs = duration;
            UnityLog.LogDebug(string.Format("setVadSpeechDurationMs - SpeechDurationMs = {0}, vadConfig.SpeechDurationMs = {1}",
                duration, vadConfig.SpeechDurationMs));
            caculateVadMaxCount();
        }

        public int getVadSilenceDurationMs()
        {
            return vadConfig.SilenceDurationMs;
        }

        public void setVadSilenceDurationMs(int duration)
        {
            vadConfig.SilenceDurationMs = duration;
            UnityLog.LogDebug(string.Format("setVadSilenceDurationMs - SilenceDurationMs = {0}, vadConfig.SilenceDurationMs = {1}",
                duration, vadConfig.SilenceDurationMs));
            caculateVadMaxCount();
        }

        /// <summary>
        /// circleTime is the frame duration in ms: at 16 kHz and 10 ms, frameSize is 160 samples,
        /// sampleRatePerMs is 16 and circleTime is 10, giving thresholds of 100 / 10 = 10 and 7000
        /// / 10 = 700 frames.
        /// </summary>
        private void caculateVadMaxCount()
        {
            var frameSize = caculateFrameSize();
            var sampleRatePerMs = (int)vad.SampleRate / 1000;
            var circleTime = frameSize / sampleRatePerMs;

            maxSpeechFramesCount = vadConfig.SpeechDurationMs / circleTime;
            maxSilenceFramesCount = vadConfig.SilenceDurationMs / circleTime;
            UnityLog.LogDebug(String.Format("caculateMaxCount - maxSpeechFramesCount = {0}, maxSilenceFramesCount = {1}",
                                            maxSpeechFramesCount, maxSilenceFramesCount));
        }


        /// <summary>
        /// Samples per frame: 16000 * 10 / 1000 = 160 at the defaults.
        /// </summary>
        private int caculateFrameSize()
        {
            return (int)vad.SampleRate * (int)vad.FrameLength / 1000;
        }

        /// <summary>
        /// Runs on vadThread until cancelled. Each wake drains only whole frames from the shared
        /// buffer and leaves any tail bytes for the next round; for example, 1000 pushed bytes
        /// yield three 320-byte frames and keep 40.
        /// </summary>
        private void processAudioData(CancellationToken cancellationToken)
        {
            // The queue is for audio padding - A little time before is speech.
            Queue<byte[]> frameQueue = new Queue<byte[]>();
            int totalAudioWaitTimes = 0;
            // Uses the frameLength constant, not vad.FrameLength, so the pre-roll is 200 / 10 = 20
            // frames even if the frame length is changed later.
            var audioPaddingLeftBufferFrames = VadPaddingLeftMs / (int)frameLength;

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            UnityLog.LogDebug("processAudioData - start");
            while (!cancellationToken.IsCancellationRequested)
            {
                // The one-second timeout lets the loop notice cancellation and count seconds
                // without audio.
                if (audioDataReady.WaitOne(1000))
                {
                    lock (buffer)
                    {
                        var frameSize = caculateFrameSize() * 2; // 1 sample == 2 Bytes;
                        while (buffer.Count >= frameSize)
                        {
                            // 1 frame == 10 ms
                            byte[] frame = buffer.GetRange(0, frameSize).ToArray();
                            buffer.RemoveRange(0, frameSize);

                            // isSpeech is the smoothed state from isContinuousSpeech, not the raw
                            // per-frame result; STT_Restart and updateCloudSSStatus read it too.
                            isSpeech = isContinuousSpeech(vad.HasSpeech(frame));
                            if (cloudSS)
                            {
                                // The hub is told only on a change of state, not for every frame.
                                if (previousIsSpeech != isSpeech)
                                {
                                    updateCloudSSStatus();
                                    previousIsSpeech = isSpeech;
                                }
                            }

                            // The queued pre-roll goes out first, so the recognizer also gets the
                            // voiced frames that came in while the speech threshold was still
                            // being reached.
                            if (isSpeech)
                            {
                                // Dequeue the buffer
                                while (frameQueue.Count > 0)
                                {
                                    byte[] queuedFrame = frameQueue.Dequeue();
                                    processSpeech(queuedFrame);
                                }
                                processSpeech(frame);
                            }
                            else
                            {
                                // The queue holds at most the last 20 frames; the oldest is
                                // dropped first.
                                if (frameQueue.Count == audioPaddingLeftBufferFrames)
                                {
                                    frameQueue.Dequeue();
                                }
                                frameQueue.Enqueue(frame);

                                processSilence();
                            }
                        }

                        totalAudioWaitTimes = 0;
                        // Reset happens while holding the buffer lock, and writeAudioData calls
                        // Set only after adding under that lock, so bytes added after a drain are
                        // always followed by a Set and are picked up on the next wake.
                        audioDataReady.Reset();
                    }

                }
                else
                {
                    // Counts timeouts only while captions are on. Every 7 straight timeouts, about
                    // 7 seconds without audio, silence is forced and an error reported; any
                    // delivered audio resets the count.
                    if (roomCaptionStatus == 1)
                    {
                        totalAudioWaitTimes++;
                        if ((totalAudioWaitTimes % 7) == 0)
                        {
                            UnityLog.LogInfo("processAudioData - no new data for last 7 second");
                            processSilence();
                            if(errorEvent != null)
                            {
                                errorEvent("processAudioData", "no new data for 7 seconds");
                            }
                            totalAudioWaitTimes = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hysteresis with the defaults (10 and 700): once silent, 11 voiced frames in a row switch
        /// to speaking, and any unvoiced frame in between resets the speech count. Once speaking,
        /// each voiced frame clears the silence count, so 701 unvoiced frames in a row (just over 7
        /// s) switch back.
        /// </summary>
        private bool isContinuousSpeech(bool isSpeech)
        {
            if (isSpeech)
            {
                if (speechFramesCount <= maxSpeechFramesCount)
                {
                    speechFramesCount += 1;
                }
                if (speechFramesCount > maxSpeechFramesCount)
                {
                    silenceFramesCount = 0;
                    return true;
                }
            }
            else
            {
                if (silenceFramesCount <= maxSilenceFramesCount)
                {
                    silenceFramesCount += 1;
                }
                if (silenceFramesCount > maxSilenceFramesCount)
                {
                    speechFramesCount = 0;
                    return false;
                }
                else if (speechFramesCount > maxSpeechFramesCount)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Audio is kept only while captions are on and the source is "pushStream". It then goes to
        /// the VAD buffer with local VAD, to the hub in cloud mode, or straight to a started local
        /// recognizer.
        /// </summary>
        public void writeAudioData(byte[] data)
        {
            if (roomCaptionStatus == 1 && properties.checkProperty("microphoneSource", "pushStream"))
            {
                if (data != null)
                {
                    if ((vadStatus == true) && (CloudVADEnabled == false))
                    {
                        lock (buffer)
                        {
                            buffer.AddRange(data);
                        }
                        // Signalled outside the lock, so the VAD thread can take the buffer right
                        // away.
                        audioDataReady.Set();
                    }
                    else {
                        if (cloudSS)
                        {
                            string jsonAudioData = JsonConvert.SerializeObject(new { audioData = data });
                            CAC_sendAudioData(caClient, jsonAudioData);
                        }
                        else
                        {
                            // Without VAD, audio reaches the local recognizer only while STT is
                            // started, so muting or stopping STT drops audio here. The recognizer
                            // is read once, since a meeting status change may reload it meanwhile.
                            if (isSTTStarted == true)
                            {
                                streamingRecognizer?.write(data);
                            }
                        }
                    }
                }
                else
                {
                    UnityLog.LogError("writeAudioData - input data is null");
                }
            }
        }

        /// <summary>
        /// VAD needs pushed audio, so "VAD" = "enable" has effect only with "microphoneSource" =
        /// "pushStream"; this runs only from init and when the "VAD" key is set, so changing the
        /// source later does not recompute it.
        /// </summary>
        private void updateVadStatus()
        {
            if (properties.checkProperty("VAD", "enable"))
            {
                if (properties.checkProperty("microphoneSource", "pushStream"))
                {
                    vadStatus = true;
                }
                else
                {
                    UnityLog.LogError("updateVadStatus - VAD won't be enable if audio source is not pushStream");
                    vadStatus = false;
                }
            }
            else
            {
                vadStatus = false;
            }

            updateCloudVadStatus();
            UnityLog.LogDebug(string.Format("updateVadStatus - vadStatus is {0}", vadStatus));
        }

        private void updateSpeakStatusCaption()
        {
            if (properties.checkProperty("enableSpeakStatusCaption", "enable"))
            {
                enableSpeakStatusCaption = true;
            }
            else
            {
                enableSpeakStatusCaption = false;
            }
            UnityLog.LogDebug(string.Format("updateSpeakStatusCaption - enableSpeakStatusCaption is {0}", enableSpeakStatusCaption));
        }

        /// <summary>
        /// Only the keys "VAD", "enableSpeakStatusCaption" and "CloudSS" refresh derived state at
        /// once; other keys take effect when next read, for example in init or STT_config.
        /// Switching "CloudSS" after init does not fetch a token or rebuild the configuration.
        /// </summary>
        public void setProperty(string key, string value)
        {
            properties.setProperty(key, value);
            
            if (String.Equals(key, "VAD"))
            {
                updateVadStatus();
            }
            if (String.Equals(key, "enableSpeakStatusCaption"))
            {
                updateSpeakStatusCaption();
            }
            if (String.Equals(key, "CloudSS"))
            {
                updateCloudSS();
            }
        }
#endregion -------------VAD-------------

#region ---------meeting control----------
        public void registerMeetingStatusListener(meetingStatusListener listener)
        {
            UnityLog.LogDebug("registerMeetingStatusListener");
            meetingStatusEvent = listener;
        }
        
        /// <summary>
        /// An offset outside -12..14 is set to 0 in the serialized config instead of rejected. A
        /// null user list, an unknown meetingLanguage (null is allowed) or an empty joined list is
        /// rejected as InvalidInput; { "" } joins to "" and fails, while { "", "" } joins to ","
        /// and passes.
        /// </summary>
        public int startMeeting(MeetingConfig meetingConfig)
        {
            if (meetingConfig.timezoneOffset < -12 || meetingConfig.timezoneOffset > 14)
            {
                UnityLog.LogWarning("startMeeting - invalid timezone");

                meetingConfig.timezoneOffset = 0;
            }
            
            if (meetingConfig.userList == null)
            {
                UnityLog.LogWarning("startMeeting - recipient is null");
                return ErrorCode.InvalidInput;
            }

            string[] sourceLangList = { "zh-TW", "zh-CN", "en-US", "ar-SA", "de-DE", "es-ES", "fr-FR", "ja-JP", "ko-KR" };
            if (!sourceLangList.Contains(meetingConfig.meetingLanguage) && meetingConfig.meetingLanguage != null)
            {
                UnityLog.LogWarning("startMeeting - meetingLanguage is invalid (" + meetingConfig.meetingLanguage + ")");
                return ErrorCode.InvalidInput;
            }

            if (string.IsNullOrEmpty(string.Join(",", meetingConfig.userList)))
            {
                UnityLog.LogWarning("startMeeting - recipient is empty");
                return ErrorCode.InvalidInput;
            }
            
            var jsonMeetingConfig = JsonConvert.SerializeObject(meetingConfig);
            try
            {
                int ret = CAC_startMeeting(caClient, jsonMeetingConfig);
                if (ret != 0)
                {
                    UnityLog.LogError("startMeeting - error: " + ret);
                }
                return ret;
            }
            catch (Exception e)
            {
                UnityLog.LogError("startMeeting - exception: " + e);
                return ErrorCode.StartMeetingException;
            }
        }

        /// <summary>
        /// Same timezone and recipient checks as startMeeting, but meetingLanguage is not checked.
        /// </summary>
        public int stopMeeting(MeetingConfig meetingConfig)
        {
            if (meetingConfig.timezoneOffset < -12 || meetingConfig.timezoneOffset > 14)
            {
                UnityLog.LogWarning("stopMeeting - invalid timezone");

                meetingConfig.timezoneOffset = 0;
            }

            if (meetingConfig.userList == null)
            {
                UnityLog.LogError("stopMeeting - recipient is null");
                return ErrorCode.InvalidInput;
            }

            if (string.IsNullOrEmpty(string.Join(",", meetingConfig.userList)))
            {
                UnityLog.LogError("stopMeeting - recipient is empty");
                return ErrorCode.InvalidInput;
            }

            var jsonMeetingConfig = JsonConvert.SerializeObject(meetingConfig);
            try
            {
                int ret = CAC_stopMeeting(caClient, jsonMeetingConfig);
                if (ret != 0)
                {
                    UnityLog.LogError("stopMeeting - error: " + ret);
                }
                return ret;
            }
            catch (Exception e)
            {
                UnityLog.LogError("stopMeeting - exception: " + e);
                return ErrorCode.StopMeetingException;
            }
        }
#endregion ---------meeting control----------

#region ---------Speech SDK control----------

        public delegate void sttStatusListener(SttStatus status);
        static private sttStatusListener sttStatusEvent;

        /// <summary>
        /// Static and last-wins; raised from STT_Start, STT_Stop and hub speech-service status
        /// events.
        /// </summary>
        public void registerSttStatusEvent(sttStatusListener listener)
        {
            sttStatusEvent = listener;
        }

        /// <summary>
        /// Called from onError. The recognizer that the SDK has cancelled is stopped first, so
        /// STT_Start neither skips it nor finds it still started. It restarts only while captions
        /// are on, speech is active and the mic is unmuted.
        /// </summary>
        void STT_Restart()
        {
            // isSpeech starts true and is changed only by the VAD thread, so without local VAD
            // this condition depends only on caption status and mic state.
            if (roomCaptionStatus == 1 && isSpeech == true && micStatus == MicStatus.UNMUTE)
            {
                UnityLog.LogInfo("STT_Restart restart STT");
                STT_Stop();
                STT_Start();
            }
            else
            {
                UnityLog.LogInfo(string.Format("STT_Restart - roomCaptionStatus: {0}, isSpeech: {1}, micStatus: {2}", roomCaptionStatus, isSpeech, micStatus));
            }
        }

        /// <summary>
        /// Turns recognizer results into Caption JSON sent through the native client, and tells the
        /// no-speaking watchdog whether real speech was recognized.
        /// </summary>
        private class speechEventHandler : IEventHandler
        {
            private CaptionAIManager caManager;

            public speechEventHandler(CaptionAIManager cam)
            {
                caManager = cam;
            }

            private int sendMyCaption(string jsonData)
            {
                try
                {
                    return caManager.sendCaption(jsonData);
                }
                catch (Exception e)
                {
                    UnityLog.LogError("sendMyCaption - exception: " + e);
                    return ErrorCode.SendCaptionException;
                }
            }

            /// <summary>
            /// result must contain ResultId, Reason, Text, Duration and Offset; a missing key
            /// throws KeyNotFoundException, which the calling handler catches and reports through
            /// errorEvent.
            /// </summary>
            private Caption buildCaption(Dictionary<string, string> result, bool isCompleted, Dictionary<string, string> translation)
            {
                return new Caption
                {
                    uid = CaptionAIManager.captionUserId,
                    userName = CaptionAIManager.captionUserName,
                    clientTs = CaptionAIManager.toLocalIso8601(DateTime.Now),
                    isCompleted = isCompleted,
                    resultId = result["ResultId"],
                    resultReason = result["Reason"],
                    text = result["Text"],
                    duration = result["Duration"],
                    offset = result["Offset"],
                    translation = translation
                };
            }

            /// <summary>
            /// A final transcription is sent as a completed caption with an empty translation map;
            /// a partial is sent the same way with isCompleted false.
            /// </summary>
            public void onTranscribe(Dictionary<string, string> result)
            {
                try
                {
                    CaptionAIManager.remindWatchdog?.registerCondition(true);
                    string jsonData = JsonConvert.SerializeObject(buildCaption(result, true, new Dictionary<string, string>()));
                    UnityLog.LogDebug("onTranscribe - jsonData: " + jsonData);
                    if (sendMyCaption(jsonData) != 0 && CaptionAIManager.errorEvent != null)
                    {
                        CaptionAIManager.errorEvent("onTranscribe sendMyCaption failed", "onTranscribe sendMyCaption faileds");
                    }
                }
                catch (Exception e)
                {
                    UnityLog.LogError("onTranscribe - exception: " + e);
                    if (CaptionAIManager.errorEvent != null)
                    {
                        CaptionAIManager.errorEvent("onTranscribe exception", "onTranscribe exception");
                    }
                }
            }

            public void onTranscribePartial(Dictionary<string, string> result)
            {
                try
                {
                    CaptionAIManager.remindWatchdog?.registerCondition(true);
                    string jsonData = JsonConvert.SerializeObject(buildCaption(result, false, new Dictionary<string, string>()));
                    UnityLog.LogDebug("onTranscribePartial - jsonData: " + jsonData);
                    if (sendMyCaption(jsonData) != 0 && CaptionAIManager.errorEvent != null)
                    {
                        CaptionAIManager.errorEvent("onTranscribePartial sendMyCaption failed", "onTranslate sendMyCaption faileds");
                    }
                }
                catch (Exception e)
                {
                    UnityLog.LogError("onTranscribePartial - exception: " + e);
                    if (CaptionAIManager.errorEvent != null)
                    {
                        CaptionAIManager.errorEvent("onTranscribePartial exception", "onTranscribePartial exception");
                    }
                }
            }

            public void onTranslate(string s)
            {
                UnityLog.LogDebug("onTranslate: " + s);
            }

            public void onTranslate(Dictionary<string, string> result, Dictionary<string, string> translation)
            {
                try
                {
                    // An empty translation map counts as no speech for the watchdog, and nothing
                    // is sent.
                    if (translation.Count == 0)
                    {
                        CaptionAIManager.remindWatchdog?.registerCondition(false);
                    }
                    else
                    {
                        CaptionAIManager.remindWatchdog?.registerCondition(true);
                        string jsonData = JsonConvert.SerializeObject(buildCaption(result, true, translation));
                        UnityLog.LogDebug("onTranslate - jsonData: " + jsonData);
                        if (sendMyCaption(jsonData) != 0 && CaptionAIManager.errorEvent != null)
                        {
                            CaptionAIManager.errorEvent("onTranslate sendMyCaption failed", "onTranslate sendMyCaption faileds");
                        }
                    }
                }
                catch (Exception e)
                {
                    UnityLog.LogError("onTranslate - exception: " + e);
                    if (CaptionAIManager.errorEvent != null)
                    {
                        CaptionAIManager.errorEvent("onTranslate exception", "onTranslate exception");
                    }
                }
            }

            public void onTranslatePartial(string s)
            {
                UnityLog.LogDebug("onTranslatePartial: " + s);
            }

            public void onTranslatePartial(Dictionary<string, string> result, Dictionary<string, string> translation)
            {
                try
                {
                    if (translation.Count == 0)
                    {
                        CaptionAIManager.remindWatchdog?.registerCondition(false);
                    }
                    else
                    {
                        CaptionAIManager.remindWatchdog?.registerCondition(true);
                        string jsonData = JsonConvert.SerializeObject(buildCaption(result, false, translation));
                        UnityLog.LogDebug("onTranslatePartial - jsonData: " + jsonData);
                        if (sendMyCaption(jsonData) != 0 && CaptionAIManager.errorEvent != null)
                        {
                            CaptionAIManager.errorEvent("onTranslatePartial sendMyCaption failed", "onTranslatePartial sendMyCaption faileds");
                        }
                    }
                }
                catch (Exception e)
                {
                    UnityLog.LogError("onTranslatePartial - exception: " + e);
                    if (CaptionAIManager.errorEvent != null)
                    {
                        CaptionAIManager.errorEvent("onTranslatePartial exception", "onTranslatePartial exception");
                    }
                }
            }

            public void onSynthesisResult(byte[] result)
            {
            }

            public void onSynthesisCompleted()
            {
            }

            /// <summary>
            /// A cancellation requested by the user is ignored. Other errors each use one retry
            /// from STTRetryCount, even when STT_Restart declines to restart; with a budget of N,
            /// the first N errors after init try a restart and later ones go to errorEvent.
            /// </summary>
            public void onError(string s)
            {
                UnityLog.LogError("onError: " + s);
                var error = JsonConvert.DeserializeObject<AzureErrorRSP>(s);
                if (error.Reason != CancellationReason.CancelledByUser)
                {
                    UnityLog.LogError(string.Format("onError retry count: {0}", caManager.STTRetryCount));
                    if (caManager.STTRetryCount < STTConfig.STT_ATTEMPTS)
                    {
                        caManager.STTRetryCount++;
                        caManager.STT_Restart();
                        return;
                    }
                    if (CaptionAIManager.errorEvent != null)
                    {
                        CaptionAIManager.errorEvent("Speech SDK error", s);
                    }
                }
            }
        }

        #endregion----------Speech SDK control-----------

        #region ---------cloudSS----------

        /// <summary>
        /// Only the value "enable" turns cloud mode on; any other value or no property turns it
        /// off.
        /// </summary>
        void updateCloudSS()
        {
            if (properties.checkProperty("CloudSS", "enable"))
            {
                cloudSS = true;
            }
            else
            {
                cloudSS = false;
            }
            UnityLog.LogDebug(string.Format("updateCloudSS - cloudSS is {0}", cloudSS));
        }
        
        /// <summary>
        /// Sends a snapshot of the whole speech configuration, with nulls replaced by empty strings
        /// or empty arrays. With no native client it logs and returns 0, not an error code.
        /// </summary>
        int setCloudSSConfiguration()
        {
            if (caClient != IntPtr.Zero)
            {
                try
                {
                    string jsonConfig = JsonConvert.SerializeObject(new
                    {
                        cloudSS = cloudSS,
                        speechMode = speechConfiguration.getSpeechMode(),
                        lidMode = speechConfiguration.getAzureLidMode(),
                        speechProvider = speechConfiguration.getSpeechProvider(),
                        transcriptionLanguage = speechConfiguration.getTranscriptionLanguage() == null ? "" : speechConfiguration.getTranscriptionLanguage(),
                        transcriptionLanguages = speechConfiguration.getTranscriptionLanguages() == null ? new string[] { } : speechConfiguration.getTranscriptionLanguages(),
                        translationSourceLanguage = speechConfiguration.getTranslationSourceLanguage() == null ? "" : speechConfiguration.getTranslationSourceLanguage(),
                        translationSourceLanguages = speechConfiguration.getTranslationSourceLanguages() == null ? new string[] { } : speechConfiguration.getTranslationSourceLanguages(),
                        translationTargetLanguage = speechConfiguration.getTranslationTargetLanguage() == null ? "" : speechConfiguration.getTranslationTargetLanguage(),
                        translationTargetLanguages = speechConfiguration.getTranslationTargetLanguages() == null ? new string[] { } : speechConfiguration.getTranslationTargetLanguages(),
                        synthesisLanguage = speechConfiguration.getSynthesisLanguage() == null ? "" : speechConfiguration.getSynthesisLanguage(),
                        synthesisVoiceName = speechConfiguration.getSynthesisVoiceName() == null ? "" : speechConfiguration.getSynthesisVoiceName(),
                        cloudVADEnabled = CloudVADEnabled,
                        sourceLang = CaptionAIManager.sourceLang
                    });
                    UnityLog.LogInfo("setCloudSSConfiguration - jsonConfig " + jsonConfig);

                    int ret = CAC_setCloudSSConfig(caClient, jsonConfig);
                    if (ret != 0)
                    {
                        UnityLog.LogError("setCloudSSConfiguration - error code: " + ret);
                    }
                    return ret;
                }
                catch (Exception e)
                {
                    UnityLog.LogError("setCloudSSConfiguration - exception: " + e);
                    return ErrorCode.SetCloudSSConfigException;
                }
            }
            else
            {
                UnityLog.LogError("setCloudSSConfiguration - caClient is null");
                return 0;
            }
        }

        /// <summary>
        /// isSpeech is included only while cloud VAD is off; CloudVADEnabled is assigned only false
        /// in this class.
        /// </summary>
        int updateCloudSSStatus()
        {
            if (caClient != IntPtr.Zero)
            {
                try
                {
                    string jsonStatus = "";
                    if (CloudVADEnabled == true)
                    {
                        jsonStatus = JsonConvert.SerializeObject(new { micStatus = micStatus });
                    }
                    else
                    {
                        jsonStatus = JsonConvert.SerializeObject(new { micStatus = micStatus, isSpeech = isSpeech });
                    }

                    UnityLog.LogInfo("updateCloudSSStatus - jsonStatus " + jsonStatus);
                    int ret = CAC_updateCloudSSStatus(caClient, jsonStatus);
                    if (ret != 0)
                    {
                        UnityLog.LogError("updateCloudSSStatus - error code:" + ret);
                    }
                    return ret;

                }
                catch (Exception e)
                {
                    UnityLog.LogError("updateCloudSSStatus - exception: " + e);
                    return ErrorCode.UpdateCloudSSStatusException;
                }
            }
            else
            {
                UnityLog.LogError("updateCloudSSStatus - caClient is null");
                return 0;
            }
        }


        /// <summary>
        /// The whole update holds lockObj, and STT_Stop re-enters it. A reload is needed when the
        /// mode changes or, in translation mode, when the source changes; for example "auto" to
        /// "ja-JP" stops STT and reloads with LID disabled. In transcription mode, a language
        /// change alone does not reload.
        /// </summary>
        void updateSSConfiguration(string lang, SpeechConfiguration.SpeechMode newSpeechMode)
        {
            lock (CaptionAIManager.lockObj)
            {
                bool needToReload = false;
                // set stop if speechMode / source Lang changed
                if (speechConfiguration.getSpeechMode() != newSpeechMode)
                {
                    needToReload = true;
                    STT_Stop();
                }
                else
                {
                    if (speechConfiguration.getSpeechMode() == SpeechConfiguration.SpeechMode.TRANSLATION)
                    {
                        if (!lang.Equals(CaptionAIManager.sourceLang))
                        {
                            needToReload = true;
                            UnityLog.LogDebug("updateSSConfiguration - stop STT if previous lang " + CaptionAIManager.sourceLang + " not equal to " + lang);
                            STT_Stop();
                        }
                    }
                }
                // speechMode and lang are correlate, it will cause complicated if some wizard only set speechMode, or some wizard only set Lang
                // this prevent problem by force 1. setSpeechMode transcription 2. setLang 3. setConfig
                if (newSpeechMode == SpeechConfiguration.SpeechMode.TRANSCRIPTION)
                {
                    UnityLog.LogInfo("updateSSConfiguration - lang transcribe " + lang);
                    speechConfiguration.setTranscriptionLanguage(lang);

                    speechConfiguration.setSpeechMode(newSpeechMode);
                    CaptionAIManager.speechMode = newSpeechMode;
                    speechConfiguration.setAzureLidMode(LID.LID_DISABLE);
                    CaptionAIManager.lidMode = LID.LID_DISABLE;
                }
                else
                {
                    // "auto" restores all nine source locales and continuous language
                    // identification.
                    if (lang == "auto")
                    {
                        speechConfiguration.setTranslationSourceLanguages(sourceLangList);
                        speechConfiguration.setSpeechMode(SpeechConfiguration.SpeechMode.TRANSLATION);
                        CaptionAIManager.speechMode = SpeechConfiguration.SpeechMode.TRANSLATION;
                        speechConfiguration.setAzureLidMode(LID.LID_CONTINUOUS);
                        CaptionAIManager.lidMode = LID.LID_CONTINUOUS;
                    }
                    else
                    {
                        speechConfiguration.setTranslationSourceLanguage(lang);
                        speechConfiguration.setSpeechMode(SpeechConfiguration.SpeechMode.TRANSLATION);
                        CaptionAIManager.speechMode = SpeechConfiguration.SpeechMode.TRANSLATION;
                        speechConfiguration.setAzureLidMode(LID.LID_DISABLE);
                        CaptionAIManager.lidMode = LID.LID_DISABLE;
                    }
                    // sourceLang is recorded only for translation, so the meeting-stop path can
                    // return to it.
                    CaptionAIManager.sourceLang = lang;
                }


                // setConfig
                if (cloudSS)
                {
                    UnityLog.LogDebug("updateSSConfiguration - setCloudSSConfiguration");
                    setCloudSSConfiguration();
                }
                else
                {
                    // The first update in local mode creates the recognizer; later ones rebuild it
                    // only when needToReload is set.
                    if (streamingRecognizer == null)
                    {
                        UnityLog.LogDebug("updateSSConfiguration - STT_initialize");
                        STT_initialize();
                    }
                    else
                    {
                        if (streamingRecognizer != null && needToReload == true)
                        {
                            UnityLog.LogDebug("updateSSConfiguration - STT_reinitialize");
                            STT_reinitialize();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The branch follows speechProvider, not cloudSS. With the CLOUD_SS provider only zh-TW,
        /// en-US and ja-JP map to short codes and any other locale is passed as an empty string;
        /// otherwise the locale is passed through. Null or empty input is ignored and returns 0.
        /// </summary>
        public int setSourceLanguage(string lang)
        {
            if (string.IsNullOrEmpty(lang))
            {
                UnityLog.LogWarning("setSourceLanguage - invalid lang");
                return 0;
            }


            if (speechProvider.Equals(SpeechConfiguration.SpeechProvider.CLOUD_SS))
            {
                string cvtLang = "";

                if (lang.Equals("zh-TW"))
                {
                    cvtLang = "zh";
                }
                else if (lang.Equals("en-US"))
                {
                    cvtLang = "en";
                }
                else if (lang.Equals("ja-JP"))
                {
                    cvtLang = "ja";
                }
                updateSSConfiguration(cvtLang, SpeechConfiguration.SpeechMode.TRANSLATION);
            }
            else
            {
                // in SDK case, need to update locale and sourceLangList
                updateSSConfiguration(lang, SpeechConfiguration.SpeechMode.TRANSLATION);
            }
            UnityLog.LogDebug("setSourceLanguage - sourceLang " + CaptionAIManager.sourceLang);
            return 0;
        }

        /// <summary>
        /// With the CLOUD_SS provider only zh-Hant is shortened, to zh; the configuration is pushed
        /// to the hub only in cloud mode.
        /// </summary>
        public int setTargetLanguage(string lang)
        {
            string cvtLang = "";
            if (speechProvider.Equals(SpeechConfiguration.SpeechProvider.CLOUD_SS))
            {
                if (lang.Equals("zh-Hant"))
                {
                    cvtLang = "zh";
                }
                else
                {
                    cvtLang = lang;
                }
            }
            else
            {
                cvtLang = lang;
            }
            speechConfiguration.setTranslationTargetLanguage(cvtLang);
            UnityLog.LogDebug("setTargetLanguage - targetLang " + speechConfiguration.getTranslationTargetLanguage());

            if (cloudSS)
            {
                return setCloudSSConfiguration();
            }
            return 0;
        }

        /// <summary>
        /// A non-empty voice name turns synthesis on and an empty one turns it off; the change
        /// reaches the hub only in cloud mode.
        /// </summary>
        public int setCloudSSEnableTTS(bool enable)
        {
            if (enable)
            {
                speechConfiguration.setSynthesisVoiceName("en-US-AvaNeural");
            }
            else
            {
                speechConfiguration.setSynthesisVoiceName("");
            }

            UnityLog.LogDebug(string.Format("setCloudSSEnableTTS - enableTTS {0}", enableTTS));
            if (cloudSS)
            {
                return setCloudSSConfiguration();
            }
            return 0;
        }

        /// <summary>
        /// Also stored in the speechProvider field, which STT_config applies in cloud mode and
        /// setSourceLanguage and setTargetLanguage check.
        /// </summary>
        public int setCloudSSSpeechProvider(SpeechConfiguration.SpeechProvider provider)
        {
            speechProvider = provider;
            if (speechConfiguration != null)
            {
                speechConfiguration.setSpeechProvider(provider);
            }

            UnityLog.LogDebug(string.Format("setCloudSSSpeechProvider - provider {0}", provider));
            if (cloudSS)
            {
                return setCloudSSConfiguration();
            }
            return 0;
        }


        /// <summary>
        /// Always leaves cloud VAD off, then in cloud mode sends the whole configuration again.
        /// </summary>
        void updateCloudVadStatus()
        {
            CloudVADEnabled = false;
            UnityLog.LogDebug(string.Format("updateCloudVadStatus - vadStatus: {0}, disable Cloud VAD", vadStatus));
            if (cloudSS)
            {
                setCloudSSConfiguration();
            }
        }

        /// <summary>
        /// Stores the name and sends the configuration again through updateCloudVadStatus.
        /// </summary>
        public int setPlatform(string platform)
        {
            platformName = platform;
            UnityLog.LogDebug("setPlatform - platform is " + platformName);
            updateCloudVadStatus();

            return 0;
        }
        #endregion -------------cloudSS-------------

#region ------------variables------------
        
        private SDKPullAudioStream audioStream;

        /// <summary>
        /// Written under lockObj by STT_Start and STT_Stop, and read without the lock by the VAD
        /// thread, writeAudioData and processSilence.
        /// </summary>
        static private bool isSTTStarted = false;

        static private string captionCountryCode = "";

        static silenceDetectorListener remindEvent;
        static SoftwareWatchdog remindWatchdog;
        static SoftwareWatchdog stopSTTWatchdog;

        /// <summary>
        /// Defaults copied into vadConfig by the constructor; the setters change vadConfig, not
        /// these.
        /// </summary>
        const int SpeechDurationMs = 100;
        const int SilenceDurationMs = 7000;
        const int CaptureFrameDurationMs = 50;
        /// <summary>
        /// Pre-roll kept before speech: 200 ms, or 20 frames of 10 ms.
        /// </summary>
        const int VadPaddingLeftMs = 200;
        const OperatingMode operationMode = OperatingMode.VeryAggressive;
        const SampleRate sampleRate = SampleRate.Is16kHz;
        const FrameLength frameLength = FrameLength.Is10ms;

        private int maxSilenceFramesCount;
        private int maxSpeechFramesCount;
        /// <summary>
        /// Running counts for isContinuousSpeech, each capped at its threshold plus one.
        /// </summary>
        private int speechFramesCount = 0;
        private int silenceFramesCount = 0;

        private int speakStatus = 0;
        private bool enableSpeakStatusCaption = false;

        private VadConfig vadConfig;
        private WebRtcVad vad;
        /// <summary>
        /// Raw 16-bit audio bytes waiting for the VAD thread; the list itself is the lock that
        /// writeAudioData and processAudioData share.
        /// </summary>
        private List<byte> buffer = new List<byte>();
        private Thread vadThread;
        private CancellationTokenSource Vadcts;
        private ManualResetEvent audioDataReady;

        /// <summary>
        /// Starts true so that STT_Restart and the cloud status treat the user as speaking until
        /// the VAD thread decides otherwise.
        /// </summary>
        private bool isSpeech = true;
        private bool previousIsSpeech = true;
        private bool vadStatus = false;

        private int STTRetryCount = 0;
        private bool enableTTS = false;
        private bool CloudVADEnabled = false;

        private SpeechConfiguration.SpeechProvider speechProvider = SpeechConfiguration.SpeechProvider.CLOUD_MICROSOFT_AZURE;
        private string platformName = "";

        /// <summary>
        /// The same nine locales appear as local arrays in STT_config and startMeeting; this field
        /// is used when updateSSConfiguration restores "auto".
        /// </summary>
        private string[] sourceLangList = { "zh-TW", "zh-CN", "en-US", "ar-SA", "de-DE", "es-ES", "fr-FR", "ja-JP", "ko-KR" };

        /// <summary>
        /// Allocated by init and freed by deInit; its pointer is the thisPtr that the event
        /// callbacks receive.
        /// </summary>
        private GCHandle gcHandle;
#endregion
    }

}

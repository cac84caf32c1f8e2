/*
 * Two plain property bags for meetings: MeetingConfig holds a timezone offset, a user list and the
 * meeting and report languages, and MeetingStatusNotification pairs a MeetingStatus with its
 * change reason and language details.
 */
using System.Collections.Generic;

namespace BRARIBEX.Speech
{
    public class MeetingConfig
    {
        public int timezoneOffset { get; set; }

        public List<string> userList { get; set; }

        public string meetingLanguage { get; set; }

        public string reportLanguage { get; set; }
    }

    public class MeetingStatusNotification
    {
        public MeetingStatus status { get; set; }

        public MeetingStatusChangedReason reason { get; set; }

        public string meetingLanguage { get; set; }

        public bool isSingleLanguage { get; set; }
    }
}

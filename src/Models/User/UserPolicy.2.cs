using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Landeza.Server.Common.Models.User
{
    public partial class UserPolicy
    {

        /// <summary>
        /// Each policy section is initialized to a new instance, so a freshly constructed policy
        /// never has a null section; its numeric limits start at zero and ValidUploadFilesTypes
        /// starts null.
        /// </summary>
        public DiscussionsPol Discussions { get; set; } = new DiscussionsPol();

        public GeneralPol General { get; set; } = new GeneralPol();
        public PerspectiveExchangePol PerspectiveExchange { get; set; } = new PerspectiveExchangePol();
        public TimelinesPol Timelines { get; set; } = new TimelinesPol();

        public class DiscussionsPol
        {
            /// <summary>
            /// Declared short, so values above 32767 cannot be stored.
            /// </summary>
            public short MaxAllowedUploadFiles { get; set; }
            public int MaxAllowedFileSize { get; set; }
            public int MaxMonthlyCreate { get; set; }
            public List<string> ValidUploadFilesTypes { get; set; }
        }

        public class GeneralPol
        {
            public int MaxAllowedGroups { get; set; }
        }

        public class PerspectiveExchangePol
        {
            public int MaxAllowedParticipants { get; set; }
            public int MaxMonthlyCreate { get; set; }
            public bool PrivateSessionsEnabled { get; set; }
        }

    }
}

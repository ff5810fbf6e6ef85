using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Landeza.Server.Common.Models.User
{
    public partial class UserPolicy
    {

        /// <summary>
        /// Each policy section is initialized to a new instance, so a freshly constructed policy
        /// never has a null section; its numeric limits start at zero and ValidUploadFilesTypes
        /// starts empty.
        /// </summary>
        public DiscussionsPol Discussions { get; set; } = new DiscussionsPol();

        public GeneralPol General { get; set; } = new GeneralPol();
        public PerspectiveExchangePol PerspectiveExchange { get; set; } = new PerspectiveExchangePol();
        public TimelinesPol Timelines { get; set; } = new TimelinesPol();
    }
}

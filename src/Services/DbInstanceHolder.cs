/*
 * Holds three settable MongoDB.Entities database handles named Main, Identity and App.
 */
using MongoDB.Entities;

namespace Landeza.Server.Common.Services
{
    public class DbInstanceHolder
    {
        public DB Main { get; set; } = default!;
        public DB Identity { get; set; }
        public DB App { get; set; }
    }
}

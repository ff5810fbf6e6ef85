// why? because some Mongo things like the driver itself, have their own way of creating IDs
namespace Landeza.Server.Common.Data
{
    public interface IOwnId
    {
        /// <summary>
        /// Implementations supply their own ID so entity IDs do not depend on how the driver would
        /// create them.
        /// </summary>
        public string NewId();
    }
}

namespace Landeza.Server.Common.Services
{
    /// <summary>
    /// Fan-out port for user-group deletions. <c>UsersService.DeleteUserGroupAsync</c>
    /// emits one call per registered implementation after the DB delete succeeds; downstreams that
    /// hold group references (e.g. <c>Landeza.Air</c>'s <c>SoundSchedule</c>s) implement this to
    /// clean those references up. Transmitter's local transport reach removal is already handled
    /// by the cascading-background <c>DeleteLocalMicrophoneReaches</c> loop, which iterates each
    /// group's user list — extensions don't need to do anything about it.
    /// </summary>
    public interface IUserGroupDeletedHandler
    {
        /// <summary>
        /// Called only after the database delete succeeds, so handlers must not assume the group
        /// can still be read.
        /// </summary>
        Task OnGroupDeleted(string userId, Guid groupId, CancellationToken ct = default);
    }
}

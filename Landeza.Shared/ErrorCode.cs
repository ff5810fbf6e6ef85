/*
 * Numeric codes that ErrUtility.ToCodedError puts in front of messages. The values are what
 * clients and logs see, so changing one breaks matching on it.
 */
namespace Landeza.Shared;

/// <summary>
/// Named error codes. 1010xx: Data controller; 1020xx: Llm controller.
/// </summary>
public enum ErrorCode
{
    Backend_Controller_Data_ClientConfiguration = 101001,
    Backend_Controller_Data_Languages = 101002,
    Backend_Controller_Data_Logs = 101003,
    Backend_Controller_Data_AllData = 101004,

    /// <summary>
    /// Llm codes start a new block at 102001.
    /// </summary>
    Backend_Controller_Llm_Extract = 102001,
    Backend_Controller_Llm_Extract_NotEnabled = 102002,
    Backend_Controller_Llm_Extract_EmptyText = 102003,
    Backend_Controller_Llm_Extract_MissingTargetForm = 102004,
    Backend_Controller_Llm_Extract_UnknownTargetForm = 102005,
}

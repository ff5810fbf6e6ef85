/*
 * Exposes user-account endpoints under a culture-prefixed PubApi path, with each action handing
 * its work to the injected users service and turning the returned WebResult into an HTTP response.
 * Most actions follow the same order: an optional model-state check, one service call, the
 * service's own status code passed through when the result is invalid, and a catch-all that logs
 * and answers 400 with its own numeric error code. Sign-up and login also turn the service's user
 * and settings into a token and record the caller's IP, while logout only records the IP. Plan
 * application is gated by comparing a request header with configured plans options rather than by
 * a user policy.
 */
using System.ComponentModel.DataAnnotations;
using ErrorsResource = Landeza.Shared.Resources.ErrorsResource;
using FieldsNameResource = Landeza.Shared.Resources.FieldsNameResource;
using Landeza.Server.Common.Extensions;
using Landeza.Server.Common.Filters;
using Landeza.Server.Common.Models;
using Landeza.Server.Common.Services;
using Landeza.Shared;
using Landeza.Shared.User;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace Landeza.Server.Common.Controllers;

/// <summary>
/// Each action declares an absolute template beginning with "/", which ASP.NET Core does not
/// combine with this class-level template, so the paths written on the actions are the ones that
/// match requests.
/// </summary>
[ApiController]
[Route("/{culture:culture}/PubApi/[controller]/[action]")]
public class UserController : ControllerBase
{
    /// <summary>
    /// All dependencies are set once in the constructor and never reassigned. The two options
    /// monitors are read through CurrentValue on each call, so configuration changes reach later
    /// requests without rebuilding the controller.
    /// </summary>
    private IUsersService _usersService;
    private IStringLocalizer<Resources.UsersService> _localizer;
    private AuthTokenManager _authTokenManager;
    private ILogger<UserController> _logger;
    private IOptionsMonitor<PlansOptions> _plansOptions;
    private IOptionsMonitor<AppConfiguration> _appConfiguration;

    public UserController(IUsersService usersService,
        IStringLocalizer<Resources.UsersService> localizer,
        AuthTokenManager authTokenManager, 
        ILogger<UserController> logger,
        IOptionsMonitor<PlansOptions> plansOptions,
        IOptionsMonitor<AppConfiguration> appConfiguration
        )
    {
        _usersService = usersService;
        _localizer = localizer;
        _authTokenManager = authTokenManager;
        _logger = logger;
        _plansOptions = plansOptions;
        _appConfiguration = appConfiguration;
    }

	/// <summary>
	/// Sign-up, login and logout carry both the "isUser" policy and AllowAnonymous, so these three
	/// actions can be reached without a signed-in user.
	/// </summary>
	[HttpPost("/{culture}/PubApi/User/SignUp")]
	[Authorize(Policy = "isUser")]
	[AllowAnonymous]
    public async Task<IActionResult> SignUp(LoginForm signUpForm, CancellationToken ct = default)
    {   
        // A caller who is already authenticated gets 204 with no body, and the service is never
        // called, so no second account is created.
        if (User.Identity?.IsAuthenticated == true)
            return NoContent();

        // The result is created before any work so the catch block always has an instance to call
        // Invalidate on, even when the service throws before assigning one.
        var result = new WebResult();
        // Invalid input stops here with coded error 103001 and a message looked up through the
        // localizer. The service is not reached.
        if (!ModelState.IsValid)
            return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103001, _localizer["Invalid model."]), 400, null));
        
        try
        {
            result = await _usersService.SignUpAsync(signUpForm, ct);
            // On an invalid result the service's own StatusCode and the whole WebResult are sent
            // back unchanged, so the service chooses between codes such as 400 and 409.
            if (result.IsInvalid)
                return StatusCode(result.StatusCode, result);
    
            // A valid result's Data must hold a (User, ViewUserSettings) tuple. Any other shape
            // throws InvalidCastException here, which the catch below reports as 103002.
            var (user, userSettings) = ((Models.User.User, ViewUserSettings))result.Data;
            // The token is built before the IP is recorded. If RegisterIP throws, the catch
            // answers 400 and this token is not sent, even though SignUpAsync already returned a
            // valid result.
            JwtUser jwtUser = _authTokenManager.GenerateToken(user, userSettings);
            // With no connection information the IP part of the message is empty, because
            // interpolation turns null into an empty string.
            _logger.LogInformation($"{nameof(SignUp)}();IP:[{HttpContext.Connection?.RemoteIpAddress}];\nUser-Agent:[{Request.Headers.UserAgent}];\nUserId:[{user.ID}]");
            // RemoteIpAddress can be null, for example when no remote endpoint is known, and null
            // is then passed as the address. The usage tag separates sign-up records from login
            // and logout records.
            await _usersService.RegisterIP(HttpContext.Connection?.RemoteIpAddress?.ToString(), IPUsage.OrdinarySignUp.ToString(), user.ID, user.UserName, ct: ct);
            return Ok(jwtUser);
        }
        catch (Exception ex)
        {
            // nameof(User) evaluates to "User", the controller's ClaimsPrincipal property, so log
            // entries read like "User.SignUp()" in every action.
            _logger.LogError(ex, $"{nameof(User)}.{nameof(SignUp)}()");
            return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103002, "Something went wrong on the server. Try again later."), 400, null));
        }
    }
    
	[HttpPost("/{culture}/PubApi/User/Login")]
	[Authorize(Policy = "isUser")]
	[AllowAnonymous]
	public async Task<IActionResult> Login(LoginForm loginForm, CancellationToken ct = default)
    {
		// Unlike SignUp, an already-authenticated caller is redirected to the configured HomePath,
		// read fresh through CurrentValue on each request.
		if (User.Identity?.IsAuthenticated == true)
			return Redirect(_appConfiguration.CurrentValue.HomePath);
		
        var result = new WebResult();
        if (!ModelState.IsValid)
            return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103003, _localizer["Invalid model."]), 400, null));
        
        try
        {
            result = await _usersService.LoginAsync(loginForm, ct);
            if (result.IsInvalid)
                return StatusCode(result.StatusCode, result);
    
            // Login uses the same tuple contract as SignUp, so the service must return the user
            // together with its settings, or the cast fails and 103004 is returned.
            var (user, userSettings) = ((Models.User.User, ViewUserSettings))result.Data;
            JwtUser jwtUser = _authTokenManager.GenerateToken(user, userSettings);
            _logger.LogInformation($"{nameof(Login)}();IP:[{HttpContext.Connection?.RemoteIpAddress}];\nUser-Agent:[{Request.Headers.UserAgent}];\nUserId:[{user.ID}]");
            // This records OrdinaryLogin rather than OrdinarySignUp. The address, user ID and name
            // are otherwise passed exactly as in SignUp.
            await _usersService.RegisterIP(HttpContext.Connection?.RemoteIpAddress?.ToString(), IPUsage.OrdinaryLogin.ToString(), user.ID, user.UserName, ct: ct);
            return Ok(jwtUser);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(User)}.{nameof(Login)}()");
            return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103004, "Something went wrong on the server. Try again later."), 400, null));
        }
    }
	
	[HttpGet("/{culture}/PubApi/User/Logout")]
	[Authorize(Policy = "isUser")]
	[AllowAnonymous]
	public async Task<IActionResult> Logout(CancellationToken ct = default)
	{
		var result = new WebResult();
        
		try
		{
			// Logout does nothing on the server besides recording the IP against the user ID and
			// name taken from the caller's claims, and it answers an empty 200.
			await _usersService.RegisterIP(HttpContext.Connection?.RemoteIpAddress?.ToString(), IPUsage.OrdinaryLogout.ToString(), User.GetUserId(), User.GetUserName(), ct: ct);
			return Ok();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{nameof(User)}.{nameof(Logout)}()");
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103005, "Something went wrong on the server. Try again later."), 400, null));
		}
	}
	
	[HttpPost("/{culture}/PubApi/User/Update")]
	[Authorize(Policy = "isUser")]
	public async Task<IActionResult> UpdateUser(UserForm userForm, CancellationToken ct = default)
	{
		var result = new WebResult();
		if (!ModelState.IsValid)
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103006, _localizer["Invalid model."]), 400, null));

		try
		{
			// The user to update is identified from the caller's claims, not from the submitted
			// form, and a valid result returns an empty 200 without the service's Data.
			result = await _usersService.UpdateUserAsync(userForm, User.GetUserId(), ct);
			if (result.IsInvalid)
				return StatusCode(result.StatusCode, result);

			return Ok();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{nameof(User)}.{nameof(UpdateUser)}()");
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103007, "Something went wrong on the server. Try again later."), 400, null));
		}
	}

	[HttpPost("/{culture}/PubApi/User/UpdateUserSettings")]
	[Authorize(Policy = "isUser")]
	public async Task<IActionResult> UpdateUserSettings(ViewUserSettings userSettings, CancellationToken ct = default)
	{
		var result = new WebResult();
		if (!ModelState.IsValid)
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103008, _localizer["Invalid model."]), 400, null));

		try
		{
			// Settings are bound from the request as the same ViewUserSettings type that SignUp
			// and Login pass to the token generator.
			result = await _usersService.UpdateUserSettingsAsync(userSettings, User.GetUserId(), ct);
			if (result.IsInvalid)
				return StatusCode(result.StatusCode, result);

			return Ok();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{nameof(User)}.{nameof(UpdateUserSettings)}()");
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103009, "Something went wrong on the server. Try again later."), 400, null));
		}
	}

	[HttpPost("/{culture}/PubApi/User/UpdatePassword")]
	[Authorize(Policy = "isUser")]
	public async Task<IActionResult> UpdatePassword(UserPasswordForm userPasswordForm, CancellationToken ct = default)
	{
		var result = new WebResult();
		if (!ModelState.IsValid)
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103010, _localizer["Invalid model."]), 400, null));
        
		try
		{
			// The caller is identified from claims. Any check of a current password is left to the
			// service, which only receives the form and the user ID.
			result = await _usersService.UpdateUserPasswordAsync(userPasswordForm, User.GetUserId(), ct);
			if (result.IsInvalid)
				return StatusCode(result.StatusCode, result);

			return Ok();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{nameof(User)}.{nameof(UpdatePassword)}()");
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103011, "Something went wrong on the server. Try again later."), 400, null));
		}
	}

	[HttpGet("/{culture}/PubApi/User/UserNameExists/{userName}")]
	[Authorize(Policy = "isUser")]
	public async Task<IActionResult> UserNameExists(string userName, CancellationToken ct = default)
	{
		var result = new WebResult();
        
		try
		{
			// A caller asking about their own current name gets false without a service call, so
			// their name is not reported as taken. The == comparison is ordinal and
			// case-sensitive: "alice" asking "alice" returns false here, while "Alice" goes on to
			// the service.
			if (User.GetUserName() == userName)
				return Ok(false);

			result = await _usersService.UsernameExistsAsync(userName, ct);
			if (result.IsInvalid)
				return StatusCode(result.StatusCode, result);
			
			// Only Data is returned, so the client receives the service's value directly rather
			// than the WebResult envelope.
			return Ok(result.Data);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{nameof(User)}.{nameof(UserNameExists)}()");
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103012, "Something went wrong on the server. Try again later."), 400, null));
		}
	}

	[HttpGet("/{culture}/PubApi/User/Get")]
	[Authorize(Policy = "isUser")]
	public async Task<IActionResult> GetUser(CancellationToken ct = default)
	{
		var result = new WebResult();
        
		try
		{
			result = await _usersService.GetUserAsync(User.GetUserId(), ct);
			if (result.IsInvalid)
				return StatusCode(result.StatusCode, result);

			return Ok(result.Data);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{nameof(User)}.{nameof(GetUser)}()");
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103013, "Something went wrong on the server. Try again later."), 400, null));
		}
	}

	[HttpGet("/{culture}/PubApi/User/Settings")]
	[Authorize(Policy = "isUser")]
	public async Task<IActionResult> GetUserSettings(CancellationToken ct = default)
	{
		var result = new WebResult();
        
		try
		{
			// The service takes a second argument, which is passed as null here, between the user
			// ID and the token.
			result = await _usersService.GetUserSettingsAsync(User.GetUserId(), null, ct);
			if (result.IsInvalid)
				return StatusCode(result.StatusCode, result);

			return Ok(result.Data);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{nameof(User)}.{nameof(GetUserSettings)}()");
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103014, "Something went wrong on the server. Try again later."), 400, null));
		}
	}
	
	[HttpPost("/{culture}/PubApi/User/RecoverPassword")]
	[AllowAnonymous]
	public async Task<IActionResult> RecoverPassword(PasswordRecoveryForm passwordRecoveryForm, CancellationToken ct = default)
	{
		var result = new WebResult();
		if (!ModelState.IsValid)
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103015, _localizer["Invalid model."]), 400, null));
        
		try
		{
			// This anonymous action has no user ID to pass, so the form alone determines whose
			// recovery email is prepared and sent.
			result = await _usersService.SetupAndSendRecoveryEmail(passwordRecoveryForm, ct);
			if (result.IsInvalid)
				return StatusCode(result.StatusCode, result);

			// Unlike most actions, a valid result returns the entire WebResult rather than only
			// its Data.
			return Ok(result);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{nameof(User)}.{nameof(RecoverPassword)}()");
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103016, "Something went wrong on the server. Try again later."), 400, null));
		}
	}
	
	/// <summary>
	/// The code arrives as a bare string from the request body, so the client must send a JSON
	/// string literal. Its Required and Display attributes take their message and field name from
	/// the shared resource classes.
	/// </summary>
	[HttpPost("/{culture}/PubApi/User/IsValidRecoveryCode")]
	[AllowAnonymous]
	public async Task<IActionResult> IsValidRecoveryCode([FromBody][Required(ErrorMessageResourceName = nameof(ErrorsResource.Required), ErrorMessageResourceType = typeof(ErrorsResource))][Display(Name = nameof(FieldsNameResource.RecoveryCode), ResourceType = typeof(FieldsNameResource))] string recoveryCode, CancellationToken ct = default)
	{
		var result = new WebResult();

		try
		{
			// A valid result returns only Data, so the service decides what the client learns
			// about the code beyond the status.
			result = await _usersService.IsValidRecoveryCode(recoveryCode, ct);
			if (result.IsInvalid)
				return StatusCode(result.StatusCode, result);

			return Ok(result.Data);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{nameof(User)}.{nameof(IsValidRecoveryCode)}()");
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103017, "Something went wrong on the server. Try again later."), 400, null));
		}
	}

	[HttpPost("/{culture}/PubApi/User/ChangePassword")]
	[AllowAnonymous]
	public async Task<IActionResult> ChangePassword(NewPasswordForm newPasswordForm, CancellationToken ct = default)
	{
		var result = new WebResult();
		if (!ModelState.IsValid)
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103018, _localizer["Invalid model."]), 400, null));

		try
		{
			// This action is anonymous and passes no user ID, so the form alone identifies the
			// account whose password is changed.
			result = await _usersService.ChangePassword(newPasswordForm, ct);
			if (result.IsInvalid)
				return StatusCode(result.StatusCode, result);

			return Ok(result.Data);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{nameof(User)}.{nameof(ChangePassword)}()");
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103019, "Something went wrong on the server. Try again later."), 400, null));
		}
	}
	
	[HttpDelete("/{culture}/PubApi/User/Remove")]
	[Authorize(Policy = "isUser")]
	public async Task<IActionResult> RemoveSelf(CancellationToken ct = default)
	{
		var result = new WebResult();
		try
		{
			// The ID comes from the caller's claims and goes to the same RemoveUserAsync that the
			// admin RemoveUser action calls with a route ID.
			result = await _usersService.RemoveUserAsync(User.GetUserId(), ct);
			if (result.IsInvalid)
				return StatusCode(result.StatusCode, result);

			return Ok();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{nameof(User)}.{nameof(RemoveUser)}()");
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103020, "Something went wrong on the server. Try again later."), 400, null));
		}
	}
	
	[HttpGet("/{culture}/PubApi/User/Policies")]
	[Authorize(Policy = "isUser")]
	public async Task<IActionResult> GetUserPolicies(CancellationToken ct = default)
	{
		var result = new WebResult();
		try
		{
			// The service returns the policies directly rather than a WebResult, so there is no
			// IsInvalid branch. Whatever it returns is serialized with 200, and only a thrown
			// exception produces 103021.
			var policies = await _usersService.GetUserPoliciesAsync(User.GetUserId(), ct);
			return Ok(policies);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{nameof(User)}.{nameof(GetUserPolicies)}()");
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103021, "Something went wrong on the server. Try again later."), 400, null));
		}
	}
	
	[HttpGet("/{culture}/PubApi/User/Groups")]
	[Authorize(Policy = "isUser")]
	public async Task<IActionResult> GetUserGroups(CancellationToken ct = default)
	{
		var result = new WebResult();
		try
		{
			// As with policies, the groups come straight from the service with no validity check,
			// and failures surface only as exceptions reported as 103022.
			var groups = await _usersService.GetUserGroupsAsync(User.GetUserId(), ct);
			return Ok(groups);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{nameof(User)}.{nameof(GetUserGroups)}()");
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103022, "Something went wrong on the server. Try again later."), 400, null));
		}
	}
	
	[HttpPost("/{culture}/PubApi/User/Group")]
	[Authorize(Policy = "isUser")]
	public async Task<IActionResult> UpsertUserGroup(UpsertUserGroupForm userGroup, CancellationToken ct = default)
	{
		var result = new WebResult();
		try
		{
			// The caller's ID is passed alongside the form, so the service can tie the group to
			// its owner. This action does not check ModelState.
			result = await _usersService.UpsertUserGroupAsync(userGroup, User.GetUserId(), ct);
			
			if (result.IsInvalid)
				return StatusCode(result.StatusCode, result);

			return Ok();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{nameof(User)}.{nameof(UpsertUserGroup)}()");
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103023, "Something went wrong on the server. Try again later."), 400, null));
		}
	}
	
	/// <summary>
	/// The guid route constraint means a segment that is not a GUID never matches this action. Such
	/// a request gets a routing 404 instead of reaching the service.
	/// </summary>
	[HttpDelete("/{culture}/PubApi/User/Group/{groupId:guid}")]
	[Authorize(Policy = "isUser")]
	public async Task<IActionResult> DeleteUserGroup([Required] Guid groupId, CancellationToken ct = default)
	{
		var result = new WebResult();
		try
		{
			// Both the group ID and the caller's ID are passed, so the service can tell whether
			// the caller may delete that group.
			result = await _usersService.DeleteUserGroupAsync(groupId, User.GetUserId(), ct);
			
			if (result.IsInvalid)
				return StatusCode(result.StatusCode, result);

			return Ok();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{nameof(User)}.{nameof(DeleteUserGroup)}()");
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103024, "Something went wrong on the server. Try again later."), 400, null));
		}
	}
	
	/// <summary>
	/// The admin actions from here on use the "isAdmin" policy and are hidden from Swagger by
	/// ExcludeFromSwagger. They take the target user from the route rather than from claims.
	/// </summary>
	[HttpDelete("/{culture}/PubApi/User/RemoveUser/{userId}")]
	[Authorize(Policy = "isAdmin")]
	[ExcludeFromSwagger]
	public async Task<IActionResult> RemoveUser([Required] string userId, CancellationToken ct = default)
	{
		var result = new WebResult();
		try
		{
			result = await _usersService.RemoveUserAsync(userId, ct);
			if (result.IsInvalid)
				return StatusCode(result.StatusCode, result);

			return Ok();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{nameof(User)}.{nameof(RemoveUser)}()");
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103025, "Something went wrong on the server. Try again later."), 400, null));
		}
	}
	
	[HttpPost("/{culture}/PubApi/User/{userId}/Ban")]
	[Authorize(Policy = "isAdmin")]
	[ExcludeFromSwagger]
	public async Task<IActionResult> BanUser([Required] string userId, CancellationToken ct = default)
	{
		var result = new WebResult();
		try
		{
			// Both the target user and the acting admin's ID from claims are passed, so the
			// service receives who applied the ban.
			result = await _usersService.BanUserAsync(userId, User.GetUserId(), ct);
			
			if (result.IsInvalid)
				return StatusCode(result.StatusCode, result);

			return Ok();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{nameof(User)}.{nameof(BanUser)}()");
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103026, "Something went wrong on the server. Try again later."), 400, null));
		}
	}

	[HttpPost("/{culture}/PubApi/User/{userId}/Unban")]
	[Authorize(Policy = "isAdmin")]
	[ExcludeFromSwagger]
	public async Task<IActionResult> UnbanUser([Required] string userId, CancellationToken ct = default)
	{
		var result = new WebResult();
		try
		{
			// This mirrors BanUser, passing the target user and the acting admin's ID to the unban
			// call.
			result = await _usersService.UnbanUserAsync(userId, User.GetUserId(), ct);
			
			if (result.IsInvalid)
				return StatusCode(result.StatusCode, result);

			return Ok();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{nameof(User)}.{nameof(UnbanUser)}()");
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103027, "Something went wrong on the server. Try again later."), 400, null));
		}
	}

	/// <summary>
	/// This route is "/PubApi/Users" without the "/User/" segment that the other actions use.
	/// </summary>
	[HttpGet("/{culture}/PubApi/Users")]
	[Authorize(Policy = "isAdmin")]
	[ExcludeFromSwagger]
	public async Task<IActionResult> GetUsers(CancellationToken ct = default)
	{
		var result = new WebResult();
		try
		{
			result = await _usersService.GetUsersAsync(ct);

			if (result.IsInvalid)
				return StatusCode(result.StatusCode, result);
			
			return Ok(result.Data);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{nameof(User)}.{nameof(GetUsers)}()");
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103028, "Something went wrong on the server. Try again later."), 400, null));
		}
	}

	[HttpGet("/{culture}/PubApi/User/UsersStats")]
	[Authorize(Policy = "isAdmin")]
	[ExcludeFromSwagger]
	public async Task<IActionResult> GetUsersStats(CancellationToken ct = default)
	{
		var result = new WebResult();
		try
		{
			// A valid result returns Data only, and any service exception is reported as coded
			// error 103029.
			result = await _usersService.GetUsersStatsAsync(ct);

			if (result.IsInvalid)
				return StatusCode(result.StatusCode, result);
			
			return Ok(result.Data);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{nameof(User)}.{nameof(GetUsersStats)}()");
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103029, "Something went wrong on the server. Try again later."), 400, null));
		}
	}

	[HttpPost("/{culture}/PubApi/User/UpdateUserLimits")]
	[Authorize(Policy = "isAdmin")]
	[ExcludeFromSwagger]
	public async Task<IActionResult> UpdateUserLimits(UpdateUserLimitsForm payload, CancellationToken ct = default)
	{
		var result = new WebResult();
		try
		{
			// The form alone identifies the user and the limits to apply. Unlike most form-taking
			// actions, this one has no explicit ModelState check.
			result = await _usersService.UpdateUserLimits(payload, ct);

			if (result.IsInvalid)
				return StatusCode(result.StatusCode, result);
			
			return Ok();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{nameof(User)}.{nameof(UpdateUserLimits)}()");
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103030, "Something went wrong on the server. Try again later."), 400, null));
		}
	}

	/// <summary>
	/// Applies a purchased plan. Authenticated via the X-Plans-Secret header.
	/// </summary>
	[HttpPost("/{culture}/PubApi/User/ApplyPlan")]
	[AllowAnonymous]
	[ExcludeFromSwagger]
	public async Task<IActionResult> ApplyPlan(ApplyPlanForm payload, CancellationToken ct = default)
	{
		var result = new WebResult();

		// The header is checked before ModelState, so a caller without the matching header gets
		// 401 no matter what the payload contains. A missing header reads as an empty string,
		// which PlansSecretMatches rejects.
		if (!PlansSecretMatches(Request.Headers["X-Plans-Secret"].ToString()))
			return Unauthorized();

		if (!ModelState.IsValid)
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103031, _localizer["Invalid model."]), 400, null));
		
		try
		{
			result = await _usersService.ApplyPlan(payload, ct);
			
			if (result.IsInvalid)
				return StatusCode(result.StatusCode, result);

			// Data is read with "as string", so a non-string value produces a response whose
			// UserId is null rather than an exception.
			return Ok(new ViewAppliedPlan { UserId = result.Data as string });
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"{nameof(User)}.{nameof(ApplyPlan)}()");
			return BadRequest(result.Invalidate(ErrUtility.ToCodedError(103032, "Something went wrong on the server. Try again later."), 400, null));
		}
	}

	/// <summary>
	/// This returns false when either the supplied header value or the configured Secret is null or
	/// empty, so an unset Secret makes ApplyPlan answer 401 to every request. Otherwise both
	/// strings are converted to UTF-8 bytes and compared with FixedTimeEquals, which checks
	/// equal-length inputs without stopping at the first differing byte and returns false at once
	/// when lengths differ. For example, "abc" against "abcd" is 3 bytes against 4, so the result
	/// is false.
	/// </summary>
	private bool PlansSecretMatches(string given)
	{
		var expected = _plansOptions.CurrentValue.Secret;
		if (string.IsNullOrEmpty(given) || string.IsNullOrEmpty(expected))
			return false;

		return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
			System.Text.Encoding.UTF8.GetBytes(given),
			System.Text.Encoding.UTF8.GetBytes(expected));
	}
}

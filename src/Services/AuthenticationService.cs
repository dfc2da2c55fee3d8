/*
 * Signs users in and manages their credentials and account status over gRPC. The three app logins
 * differ only in the audit text, the casing of the error text and whether the user is explicitly
 * marked for update. Each looks the email up as an account and, if there is none, maps a resident
 * email to its owning account. It then issues a token through Utility.GenerateAccess, logs the
 * action to Datarepositories and saves once. Authenticate and RefreshToken serve the other sign-in
 * path and rotate a refresh token stored on the user. The remaining handlers reset passwords,
 * switch accounts active or inactive, and update device tokens.
 */
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.GrpcService.Helper;
using RMS.GrpcService.HelperSettings;
using RMS.GrpcService.Services.AuthHelper;
using RMS.GrpcService.Services.AuthUtility;
using RMS.GrpcService.Utility;
using RMS.Utility.Forms;
using RMS.Utility.Helpers;
using RMS.Utility.Models;
using RMS.Utility.Models.Entities;

namespace RMS.GrpcService.Services;

public partial class AuthenticationService : RpcAuthentication.RpcAuthenticationBase {

    /// <summary>
    /// Keeps the database context and the caller's auth data; the status and device-token handlers
    /// take the caller's identity from _authConfig.
    /// </summary>
    public AuthenticationService(AppDbContext db, AuthConfig authConfig) {
        _db = db;
        _authConfig = authConfig;
    }



    public override async Task<AppAuthenticationResponse> AppUserAuthenticate(AuthenticationRequest request, ServerCallContext context) {

        var user = await GetUserByEmail(request.Email);

        bool isLogin = false;


        // There are three outcomes. A direct email and password match continues with isLogin
        // false. An unknown email is retried as a resident email. A known email with a wrong
        // password fails at once. For example, a resident email mapped to an owner's account
        // checks the password against that owner's account and sets isLogin true.
        if (user is null || request.Password != user.Password) {

            if (user is null) {
                var resident = await _db.Residents.FirstOrDefaultAsync(x => x.ActiveStatus && x.ResidentEmail == request.Email);

                if (resident is null) {
                    return new AppAuthenticationResponse {
                        Response = "Invalid Credentials",
                    };
                }

                user = await GetUserByEmail(resident.Email);

                if (user is null || request.Password != user.Password) {
                    return new AppAuthenticationResponse {
                        Response = "Invalid Credentials",
                    };
                }

                isLogin = true;
            }
            else {
                return new AppAuthenticationResponse {
                    Response = "Invalid Credentials",
                };
            }

        }

        // Passes true here; the other sign-in path (Authenticate and RefreshToken) passes false.
        var (role, accessToken) = await Utility.GenerateAccess(context, user, true, _db);

        // CurrentDate is parsed, converted to UTC and formatted to milliseconds without the
        // trailing Z. For example, 10:00 with a +02:00 offset becomes 08:00:00.000. A string with
        // no offset is read as server local time, and an unparseable one throws.
        AppAuthenticationResponse response = new() {
            Response = Config.Success,
            Email = user.Email,
            Role = role,
            AccessJwt = accessToken,
            ResidentDomain = user.ResidentDomain ?? "",
            ResidenceId = user.ResidenceId ?? 0,
            AppUrl = user.AppUrl ?? "",
            DateTime = DateTime.Parse(request.CurrentDate).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ").TrimEnd('Z'),
            AvatarId = user.AvatarId.ToString(),
            RoleId = user.RoleId.ToString(),
            ContactNo = user.ContactNo,
            CompanyCode = user.CompanyName ?? "",
            UserName = user.UserName,
            IsLogin = isLogin,
        };

        // When IsUpdate is false, the stored device token is cleared and a DataProtection row
        // records the forced close of the old device. When IsUpdate is true, the token is kept and
        // no row is added.
        if (!user.IsUpdate) {
            user.DeviceToken = string.Empty;
        }

        var data = new Datarepository() {
            AdminId = user.Id,
            AdminName = user.UserName,
            AdminEmail = request.Email,
            AdminRole = role,
            Action = $"User Login From {request.DeviceInfo} {request.DeviceToken}",
            DateTime = DateTime.UtcNow,
        };

        // Update marks the whole user entity as modified, so the cleared device token is written
        // by the save below together with the audit and protection rows.
        _db.Update(user);
        await _db.Datarepositories.AddAsync(data);

        if (!user.IsUpdate) {
            await _db.DataProtections.AddAsync(new DataProtection {
                UserId = user.Id,
                Reason = "User login Force Close Old Device!",
                ActiveStatus = true,
                LocationAccessStatus = request.UserStatus,
                CreatedAt = DateTime.UtcNow
            });
        }

        await _db.SaveChangesAsync();

        return response;
    }

    /// <summary>
    /// Follows AppUserAuthenticate step for step. It does not call _db.Update, so the cleared
    /// DeviceToken is saved only if _db already tracks the user.
    /// </summary>
    public override async Task<AppAuthenticationResponse> AppGuardAuthenticate(AuthenticationRequest request, ServerCallContext context) {
        bool isLogin = false;

        var user = await GetUserByEmail(request.Email);

        if (user is null || request.Password != user.Password) {

            if (user is null) {
                var resident = await _db.Residents.FirstOrDefaultAsync(x => x.ActiveStatus && x.ResidentEmail == request.Email);

                if (resident is null) {
                    return new AppAuthenticationResponse {
                        Response = "invalid credentials",
                    };
                }

                user = await GetUserByEmail(resident.Email);

                if (user is null || request.Password != user.Password) {
                    return new AppAuthenticationResponse {
                        Response = "invalid credentials",
                    };
                }

                isLogin = true;
            }
            else {
                return new AppAuthenticationResponse {
                    Response = "invalid credentials",
                };
            }

        }

        var (role, accessToken) = await Utility.GenerateAccess(context, user, true, _db);

        AppAuthenticationResponse response = new() {
            Response = Config.Success,
            Email = user.Email,
            Role = role,
            AccessJwt = accessToken,
            ResidentDomain = user.ResidentDomain ?? "",
            ResidenceId = user.ResidenceId ?? 0,
            AppUrl = user.AppUrl ?? "",
            DateTime = DateTime.Parse(request.CurrentDate).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ").TrimEnd('Z'),
            AvatarId = user.AvatarId.ToString(),
            RoleId = user.RoleId.ToString(),
            ContactNo = user.ContactNo,
            CompanyCode = user.CompanyName ?? "",
            UserName = user.UserName,
            IsLogin = isLogin,
        };

        if (!user.IsUpdate) {
            user.DeviceToken = string.Empty;
        }

        await _db.Datarepositories.AddAsync(new Datarepository() {
            AdminId = user.Id,
            AdminName = user.UserName,
            AdminEmail = request.Email,
            AdminRole = role,
            Action = $"Guard Login From {request.DeviceInfo} {request.DeviceToken}",
            DateTime = DateTime.UtcNow,
        });


        if (!user.IsUpdate) {
            await _db.DataProtections.AddAsync(new DataProtection {
                UserId = user.Id,
                Reason = "Guard user login Force Close Old Device!",
                ActiveStatus = true,
                LocationAccessStatus = request.UserStatus,
                CreatedAt = DateTime.UtcNow
            });
        }

        await _db.SaveChangesAsync();

        return response;
    }

    /// <summary>
    /// Another copy of the same login flow. Only the audit text and the protection reason differ,
    /// and as in AppGuardAuthenticate the user is not explicitly marked for update.
    /// </summary>
    public override async Task<AppAuthenticationResponse> AppWorkerAuthenticate(AuthenticationRequest request, ServerCallContext context) {
        bool isLogin = false;

        var user = await GetUserByEmail(request.Email);

        if (user is null || request.Password != user.Password) {

            if (user is null) {
                var resident = await _db.Residents.FirstOrDefaultAsync(x => x.ActiveStatus && x.ResidentEmail == request.Email);

                if (resident is null) {
                    return new AppAuthenticationResponse {
                        Response = "invalid credentials",
                    };
                }

                user = await GetUserByEmail(resident.Email);

                if (user is null || request.Password != user.Password) {
                    return new AppAuthenticationResponse {
                        Response = "invalid credentials",
                    };
                }

                isLogin = true;
            }
            else {
                return new AppAuthenticationResponse {
                    Response = "invalid credentials",
                };
            }

        }

        var (role, accessToken) = await Utility.GenerateAccess(context, user, true, _db);

        AppAuthenticationResponse response = new() {
            Response = Config.Success,
            Email = user.Email,
            Role = role,
            AccessJwt = accessToken,
            ResidentDomain = user.ResidentDomain ?? "",
            ResidenceId = user.ResidenceId ?? 0,
            AppUrl = user.AppUrl ?? "",
            DateTime = DateTime.Parse(request.CurrentDate).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ").TrimEnd('Z'),
            AvatarId = user.AvatarId.ToString(),
            RoleId = user.RoleId.ToString(),
            ContactNo = user.ContactNo,
            CompanyCode = user.CompanyName ?? "",
            UserName = user.UserName,
            IsLogin = isLogin,
        };

        if (!user.IsUpdate) {
            user.DeviceToken = string.Empty;
        }

        await _db.Datarepositories.AddAsync(new Datarepository() {
            AdminId = user.Id,
            AdminName = user.UserName,
            AdminEmail = request.Email,
            AdminRole = role,
            Action = $"Worker Login From {request.DeviceInfo} {request.DeviceToken}",
            DateTime = DateTime.UtcNow,
        });

        if (!user.IsUpdate) {
            await _db.DataProtections.AddAsync(new DataProtection {
                UserId = user.Id,
                Reason = "Worker login Force Close Old Device",
                ActiveStatus = true,
                LocationAccessStatus = request.UserStatus,
                CreatedAt = DateTime.UtcNow
            });
        }

        await _db.SaveChangesAsync();

        return response;
    }

    public override async Task<AuthenticationResponse> Authenticate(AuthenticationRequest request, ServerCallContext context) {
        var user = await GetUserByEmail(request.Email);

        // Every failure returns an empty response with no message. The account with Id 3 must also
        // send a CompanyCode equal to its CompanyName.
        if (user is null || request.Password != user.Password || (user.Id == 3 && request.CompanyCode != user.CompanyName)) {
            return new AuthenticationResponse();
        }

        var role = await _db.Roles.FirstOrDefaultAsync(x => x.RoleId == user.RoleId);

        // The user's role must exist and its RoleType must equal the requested CategoryType, or
        // the same empty response is returned.
        if (role is null || role.RoleType != request.CategoryType) {
            return new AuthenticationResponse();
        }

        var (roleName, accessToken) = await Utility.GenerateAccess(context, user, false, _db);
        var refreshToken = await Utility.GenerateRefreshToken(_db);

        AuthenticationResponse response = new() {
            Email = user.Email,
            Role = roleName,
            AccessJwt = accessToken,
            RefreshJwt = refreshToken,
            ResidentDomain = user.ResidentDomain ?? "",
            ResidenceId = user.ResidenceId ?? 0,
            AppUrl = user.AppUrl ?? "",
        };



        // Storing the new refresh token on the user is what RefreshToken later compares against.
        user.RefreshToken = refreshToken;

        // The cancellation token lets a cancelled call stop the audit insert and the save.
        await _db.Datarepositories.AddAsync(new() {
            AdminId = user.Id,
            AdminName = user.UserName,
            AdminEmail = request.Email,
            AdminRole = roleName,
            Action = $"User Login From {request.DeviceInfo}",
            DateTime = DateTime.UtcNow
        }, context.CancellationToken);

        await _db.SaveChangesAsync(context.CancellationToken);

        return response;
    }

    #region Password Forget And Reset

    public override async Task<ForgotPasswordResponse> ForgotPassword(ForgotPasswordRequest request, ServerCallContext context) {
        var user = await GetUserByEmail(request.Email);

        // An unknown email gets the same success text as a sent mail, so the reply does not show
        // whether the address is registered.
        if (user is null) {
            return new ForgotPasswordResponse() {
                Response = "mail sent successfully!"
            };
        }

        ForgotPasswordResponse forgot = new();

        SendEmail sendEmail = new() {
            userMail = request.Email,
        };

        // The reply text depends only on the bool that Execute returns.
        var isSent = await sendEmail.Execute("Forget Password", "");

        if (isSent) {
            forgot.Response = "mail sent successfully!";
        }
        else {
            forgot.Response = "something went wrong please try again later!";
        }

        return forgot;
    }

    public override async Task<ResetPasswordResponse> ResetPassword(ResetPasswordRequest request, ServerCallContext context) {
        var user = await GetUserByEmail(request.Email);

        if (user is null) {
            return new ResetPasswordResponse {
                Response = "no such user exists!",
            };
        }

        // The new password replaces the stored one exactly as sent; it is written only if _db
        // tracks the user returned by GetUserByEmail.
        user.Password = request.NewPassword;

        await _db.SaveChangesAsync();

        return new ResetPasswordResponse() { Response = Config.Success };
    }

    #endregion

    public override async Task<AuthenticationResponse> RefreshToken(AuthenticationRequest request, ServerCallContext context) {
        var user = await GetUserByEmail(request.Email);

        // The request must carry the exact refresh token stored on the user. Each success replaces
        // it with a new one, so an earlier token no longer matches.
        if (user is null || user.RefreshToken != request.RefreshToken) {
            return new AuthenticationResponse();
        }

        var (role, accessToken) = await Utility.GenerateAccess(context, user, false, _db);
        var refreshToken = await Utility.GenerateRefreshToken(_db);

        user.RefreshToken = refreshToken;

        await _db.Datarepositories.AddAsync(new Datarepository() {
            AdminId = user.Id,
            AdminName = user.UserName,
            AdminEmail = request.Email,
            AdminRole = role,
            Action = $"Token Refresh From {request.DeviceInfo}",
            DateTime = DateTime.UtcNow,
        });

        // The response is built only after the save, so the new token is returned only once it has
        // been stored.
        await _db.SaveChangesAsync();

        AuthenticationResponse response = new() {
            Email = user.Email,
            Role = role,
            AccessJwt = accessToken,
            RefreshJwt = refreshToken,
            ResidentDomain = user.ResidentDomain ?? "",
            ResidenceId = user.ResidenceId ?? 0,
            AppUrl = user.AppUrl ?? "",
        };

        return response;
    }


    public override async Task<AccountActivateResponse> AccountActivate(AccountActivateRequest request, ServerCallContext context) {

        // Both lookups require active records: the user by id and an active OTP tracker for that
        // user's email.
        var ifExists = await _db.Users.FirstOrDefaultAsync(x => x.ActiveStatus && x.Id == request.Id);

        if (ifExists is null) {
            return new AccountActivateResponse {
                Response = "No such user exists!",
            };
        }

        var otpTracker = await _db.OtpTrackers.FirstOrDefaultAsync(x => x.ActiveStatus && ifExists.Email == x.Email);

        if (otpTracker is null) {
            return new AccountActivateResponse {
                Response = "No such user data exists",
            };
        }

        ifExists.ActiveStatus = request.Activate;

        otpTracker.ActiveStatus = false;

        // The stored procedure runs right away, separately from the SaveChangesAsync below that
        // writes the tracked changes and the audit row.
        await _db.Database.ExecuteSqlInterpolatedAsync($"EXEC UpdateUserActiveStatus {request.Id},{request.Activate}");


        // After the flip, the label matches the requested action. For example, Activate true
        // becomes false, giving "Activated" with no id appended, while Activate false gives
        // "Deactivated" followed by the user id.
        request.Activate = !request.Activate;



        string findStatus = $"{_authConfig.UserName} {(request.Activate ? "Deactivated" : "Activated")}" + (ifExists.ActiveStatus ? " " : $" {request.Id}");

        // AdminId records the affected user's id, while the name, email and role are the caller's.
        await _db.Datarepositories.AddAsync(new Datarepository() {
            AdminId = request.Id,
            AdminName = _authConfig.UserName,
            AdminEmail = _authConfig.Email,
            AdminRole = _authConfig.UserRole,
            Action = $"User {findStatus}",
            DateTime = DateTime.UtcNow,
        });

        await _db.SaveChangesAsync();

        return new AccountActivateResponse { Response = Config.Success };
    }

    public override async Task<DeviceTokenResponse> AppDeviceTokenUpdate(DeviceTokenRequest request, ServerCallContext context) {

        // The request email must equal the authenticated caller's email, so callers can change
        // only their own device token.
        var ifExists = await _db.Users.FirstOrDefaultAsync(x => x.Email == request.Email && x.Email == _authConfig.Email && x.ActiveStatus);

        if (ifExists is null) {
            return new DeviceTokenResponse {
                Response = "No such user exists",
            };
        }

        ifExists.DeviceToken = request.DeviceToken;

        await _db.SaveChangesAsync();

        return new DeviceTokenResponse {
            Response = Config.Success,
        };
    }

    public override async Task<InactiveResponse> AppInactiveAccount(InactiveRequest request, ServerCallContext context) {

        var ifExists = await _db.Users.FirstOrDefaultAsync(x => x.ActiveStatus && x.Email == _authConfig.Email);

        if (ifExists is null) {
            return new InactiveResponse {
                Response = "No such user exists!",
            };
        }

        ifExists.ActiveStatus = false;

        // The caller's own account is switched off through the same stored procedure that
        // AccountActivate uses.
        await _db.Database.ExecuteSqlInterpolatedAsync($"EXEC UpdateUserActiveStatus {ifExists.Id},{false}");

        await _db.Datarepositories.AddAsync(new Datarepository() {
            AdminId = ifExists.Id,
            AdminName = ifExists.UserName,
            AdminEmail = ifExists.Email,
            AdminRole = _authConfig.UserRole,
            Action = $"User Deactivated {(string.IsNullOrWhiteSpace(request.Reason) ? string.Empty : $"reason {request.Reason}")}",
            DateTime = DateTime.UtcNow,
        });

        await _db.SaveChangesAsync();

        return new InactiveResponse {
            Response = Config.Success,
        };
    }
}

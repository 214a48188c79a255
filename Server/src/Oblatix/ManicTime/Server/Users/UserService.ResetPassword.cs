/*
 * Keeps usernames unique and resets user passwords. RenameDuplicateUsernames finds visible users
 * whose usernames clash when case is ignored, keeps one of each group and saves the others under
 * an "_old" name. ResetPasswordAsync loads the user by type and key and checks the supplied reset
 * secret against the decrypted stored one with SecretsEqual. It then hashes the new password,
 * encrypts the new token and cookie secret, and saves the changed user. ResetPasswordHardAsync
 * does the same save with no secret check.
 */
using Autofac;
using Oblatix.ManicTime.Server.PasswordPolicy;
using Oblatix.ManicTime.Server.Security.SecurityTypes;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		private async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
		{
			using var p = Profiler.Task("UserService.RenameDuplicateUsernames");

			var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
			// Users with a HiddenSinceDate keep their names and are not counted as clashes.
			var visibleUsers = allUsers.Where(u => u.HiddenSinceDate is null);
			// Grouping ignores case, so "Bob" and "bob" collide, and only groups of two or more
			// users are kept.
			var groupedByUsername = visibleUsers.GroupBy(u => u.Username, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToArray()).Where(p => p.Value.Length > 1);
			foreach (var g in groupedByUsername)
			{
				// Under Windows authentication, the user whose UserKey matches the found account's
				// Sid is kept. Otherwise, or when none matches, the first user in the group is
				// kept.
				var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows" ? _windowsUserFinder.Find(g.Key) : null;
				var activeUser = windowsUser != null ? g.Value.SingleOrDefault(u => u.UserKey == windowsUser.Sid) : null;
				if (activeUser == null)
				{
					activeUser = g.Value[0];
				}

				int suffix = 0;
				foreach (var u in g.Value.Where(u => u != activeUser))
				{
					// Each renamed user keeps its own casing. For example, a group of bob, Bob and
					// BOB with bob kept gives Bob_old and BOB_old1.
					var newUsername = u.Username + "_old" + (suffix == 0 ? "" : suffix.ToString());
					await _userDatabase.SaveAsync(u.Update(newUsername, u.DisplayName, u.UserKey), cancellationToken).ConfigureAwait(false);
					ApplicationLog.WriteInfo($"User with id {u.UserId} renamed from {u.Username} to {newUsername}.");
					suffix = suffix + 1;
				}
			}
		}

		public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default(CancellationToken))
		{
			using var p = Profiler.Task("UserService.ResetPasswordAsync");

			// All four values must be non-empty, and a missing one throws rather than returning
			// null.
			if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret)
				|| string.IsNullOrEmpty(manicTimeUser.Password)
				|| string.IsNullOrEmpty(manicTimeUser.Token)
				|| string.IsNullOrEmpty(manicTimeUser.CookieSecret))
			{
				throw new ArgumentException("ResetPassword arguments are missing.");
			}

			var serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
			// Returns null, with nothing saved, when the user is missing, has no stored reset
			// secret, or the decrypted secret differs from the supplied one.
			if (serverUser?.PasswordResetSecret == null || !SecretsEqual(TripleDesCipher.Decrypt(serverUser.PasswordResetSecret), manicTimeUser.PasswordResetSecret))
			{
				return null;
			}

			var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
			var newAccessToken = TripleDesCipher.Encrypt(manicTimeUser.Token);
			var newCookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
			var serverUserAfterChange = serverUser.ResetPassword(passwordHash, newAccessToken, newCookieSecret);
			return await _userDatabase.SaveAsync(serverUserAfterChange, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Two nulls count as equal and a single null as unequal. Otherwise the UTF-8 bytes are
		/// compared with FixedTimeEquals, whose time does not depend on where the bytes first
		/// differ.
		/// </summary>
		private static bool SecretsEqual(string? expected, string? actual)
		{
			if (expected == null || actual == null)
			{
				return expected == actual;
			}

			return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual));
		}

		public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default(CancellationToken))
		{
			using var p = Profiler.Task("UserService.ResetPasswordHardAsync");

			// No reset secret is needed or checked here. Only the new password, token and cookie
			// secret are required.
			if (string.IsNullOrEmpty(manicTimeUser.Password)
				|| string.IsNullOrEmpty(manicTimeUser.Token)
				|| string.IsNullOrEmpty(manicTimeUser.CookieSecret))
			{
				throw new ArgumentException("ResetPasswordHard arguments are missing.");
			}

			var serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
			// An unknown user returns null and nothing is saved.
			if (serverUser == default(ServerUser))
			{
				return null;
			}

			var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
			var newAccessToken = TripleDesCipher.Encrypt(manicTimeUser.Token);
			var newCookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
			var serverUserAfterChange = serverUser.ResetPasswordHard(passwordHash, newAccessToken, newCookieSecret);
			return await _userDatabase.SaveAsync(serverUserAfterChange, cancellationToken).ConfigureAwait(false);
		}
	}
}

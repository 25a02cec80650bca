/*
 * Signs users in and registers new accounts against the user repository, and keeps the signed-in
 * user in memory as CurrentUser, which the other services read when stamping and auditing their
 * writes. Login and registration both trim and lowercase the username, so an account created as "
 * Ana " is later found by logging in as "ANA". A successful login verifies the stored hash through
 * PasswordHasher, saves the last-access time and writes an audit entry. Registration hashes the
 * password and writes its own audit entry, but it does not sign the new user in.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Application.Security;
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Services;

/// <summary>
/// On failure User is null and ErrorMessage carries the Spanish text shown to the user; on success
/// it is the other way round.
/// </summary>
public record LoginResult(bool Success, User? User, string? ErrorMessage);
public record RegisterResult(bool Success, User? User, string? ErrorMessage);

public class AuthService
{
    private readonly IUserRepository _users;
    private readonly IAuditRepository _audit;

    /// <summary>
    /// Only a successful LoginAsync sets this and only Logout clears it, so IsAuthenticated stays
    /// true until Logout is called.
    /// </summary>
    public User? CurrentUser { get; private set; }
    public bool IsAuthenticated => CurrentUser != null;

    public AuthService(IUserRepository users, IAuditRepository audit)
    {
        _users = users;
        _audit = audit;
    }

    public async Task<LoginResult> LoginAsync(string username, string password)
    {
        // The lookup key must be normalized exactly as in RegisterAsync or stored accounts would
        // not match; a null username throws here on Trim.
        var user = await _users.GetByUsernameAsync(username.Trim().ToLowerInvariant());
        // An inactive account is rejected before its password is checked, with the same message as
        // a missing one.
        if (user == null || !user.Activo)
            return new LoginResult(false, null, "Usuario no encontrado o inactivo.");

        if (!PasswordHasher.Verify(password, user.PasswordHash))
            return new LoginResult(false, null, "Contraseña incorrecta.");

        // The session is set before the access time and audit entry are written, so those writes
        // happen as the signed-in user.
        CurrentUser = user;
        user.UltimoAcceso = DateTime.UtcNow;
        await _users.UpdateAsync(user);

        await _audit.CreateAsync(new AuditLog
        {
            Id = Guid.NewGuid(), UserId = user.Id, Username = user.Username,
            FechaHora = DateTime.UtcNow, Entidad = "Users", EntidadId = user.Id,
            Operacion = "Login", Origen = "UI"
        });

        return new LoginResult(true, user, null);
    }

    public void Logout() => CurrentUser = null;

    /// <summary>Alta de cuenta pública.
    /// No requiere iniciar sesión — cualquiera puede registrarse desde cero.</summary>
    public async Task<RegisterResult> RegisterAsync(string username, string password, string nombre, string apellidos, string? email = null)
    {
        var existing = await _users.GetByUsernameAsync(username.Trim().ToLowerInvariant());
        if (existing != null) return new RegisterResult(false, null, "El nombre de usuario ya existe.");
        // Whitespace-only passwords are rejected whatever their length, so eight spaces fail;
        // otherwise Length counts UTF-16 chars, so "abcdefgh" passes.
        if (string.IsNullOrWhiteSpace(password) || password.Length < 8) return new RegisterResult(false, null, "La contraseña debe tener al menos 8 caracteres.");

        var user = new User
        {
            Id = Guid.NewGuid(),
            Username = username.Trim().ToLowerInvariant(),
            PasswordHash = PasswordHasher.Hash(password),
            Nombre = nombre.Trim(),
            Apellidos = apellidos.Trim(),
            Email = email?.Trim(),
            Activo = true,
            CreatedAt = DateTime.UtcNow
        };
        await _users.CreateAsync(user);
        await _audit.CreateAsync(new AuditLog
        {
            Id = Guid.NewGuid(), UserId = user.Id, Username = user.Username,
            FechaHora = DateTime.UtcNow, Entidad = "Users", EntidadId = user.Id, Operacion = "Registro", Origen = "UI"
        });
        return new RegisterResult(true, user, null);
    }

    /// <summary>
    /// Reports whether the repository holds any user at all, active or not.
    /// </summary>
    public async Task<bool> HasUsersAsync() => await _users.ExistsAnyAsync();
}

/*
 * Plain data records for sign-in accounts and an audit trail. User carries a username, a password
 * hash and profile fields. AuditLog records who performed which operation on which entity, with
 * optional before and after values, a reason, a device and an origin. Neither type has behaviour
 * of its own.
 */
namespace DalteTix.Domain.Entities;

public class User
{
    public Guid Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Apellidos { get; set; } = string.Empty;
    public string? Email { get; set; }
    public bool Activo { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UltimoAcceso { get; set; }
}

public class AuditLog
{
    public Guid Id { get; set; }
    public Guid? UserId { get; set; }
    public string Username { get; set; } = string.Empty;
    public DateTime FechaHora { get; set; }
    public string Entidad { get; set; } = string.Empty;
    public Guid? EntidadId { get; set; }
    public string Operacion { get; set; } = string.Empty;
    public string? ValorAnterior { get; set; }
    public string? ValorNuevo { get; set; }
    public string? Razon { get; set; }
    public string? DeviceId { get; set; }
    public string Origen { get; set; } = string.Empty;
}

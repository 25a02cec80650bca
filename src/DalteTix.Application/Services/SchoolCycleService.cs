/*
 * Manages school cycles and which one is active. Creating a cycle first deactivates the cycle that
 * GetActiveAsync returns and then stores the new one as active. SetActiveAsync walks every cycle
 * and flips flags so that only the chosen id stays active. Reads go straight to the repository,
 * and each write is followed by an audit entry under the current user or "sistema".
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;

namespace DalteTix.Application.Services;

public class SchoolCycleService
{
    private readonly ISchoolCycleRepository _cycles;
    private readonly IAuditRepository _audit;
    private readonly AuthService _auth;

    public SchoolCycleService(ISchoolCycleRepository cycles, IAuditRepository audit, AuthService auth)
    {
        _cycles = cycles;
        _audit = audit;
        _auth = auth;
    }

    public Task<IEnumerable<SchoolCycle>> GetAllAsync() => _cycles.GetAllAsync();
    public Task<SchoolCycle?> GetByIdAsync(Guid id) => _cycles.GetByIdAsync(id);
    public Task<SchoolCycle?> GetActiveAsync() => _cycles.GetActiveAsync();

    public async Task<SchoolCycle> CreateAsync(string nombre, DateTime inicio, DateTime fin, int numeroParciales = 3)
    {
        // desactivar el ciclo activo actual (si lo hay) antes de activar el nuevo
        var activo = await _cycles.GetActiveAsync();
        // The old active cycle is saved as inactive before the new one is created, so the two are
        // never saved as active together by this method.
        if (activo is not null)
        {
            activo.Activo = false;
            // Only the single cycle returned by GetActiveAsync is switched off here.
            await _cycles.UpdateAsync(activo);
        }

        var cycle = new SchoolCycle
        {
            Id = Guid.NewGuid(),
            Nombre = nombre,
            FechaInicio = inicio,
            FechaFin = fin,
            NumeroParciales = numeroParciales,
            Activo = true,               // El ciclo recién registrado queda activo (RF-DC-2.3)
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        await _cycles.CreateAsync(cycle);
        await Audit("SchoolCycles", cycle.Id, "Crear", null, nombre);
        return cycle;
    }

    /// <summary>
    /// Writes only the records whose flag changes. With A active and B, C inactive,
    /// SetActiveAsync(B) saves B as true and A as false and leaves C untouched. If the id matches
    /// no cycle, every active cycle is switched off and the audit entry is still written.
    /// </summary>
    public async Task SetActiveAsync(Guid cycleId)
    {
        var all = await _cycles.GetAllAsync();
        foreach (var c in all)
        {
            if (c.Id == cycleId)
            {
                if (!c.Activo) { c.Activo = true; await _cycles.UpdateAsync(c); }
            }
            else if (c.Activo)
            {
                c.Activo = false;
                await _cycles.UpdateAsync(c);
            }
        }
        await Audit("SchoolCycles", cycleId, "ActivarCiclo", null, cycleId.ToString());
    }

    public async Task UpdateAsync(SchoolCycle cycle)
    {
        // The passed object is stamped in place; the audit logs only the cycle name as the new
        // value.
        cycle.UpdatedAt = DateTime.UtcNow;
        cycle.UpdatedBy = _auth.CurrentUser?.Username;
        await _cycles.UpdateAsync(cycle);
        await Audit("SchoolCycles", cycle.Id, "Actualizar", null, cycle.Nombre);
    }
    /// <summary>
    /// When nobody is signed in, UserId is null and Username is "sistema".
    /// </summary>
    private async Task Audit(string entidad, Guid entidadId, string operacion, string? anterior, string? nuevo)
    {
        await _audit.CreateAsync(new AuditLog
        {
            Id = Guid.NewGuid(), UserId = _auth.CurrentUser?.Id,
            Username = _auth.CurrentUser?.Username ?? "sistema",
            FechaHora = DateTime.UtcNow, Entidad = entidad, EntidadId = entidadId,
            Operacion = operacion, ValorAnterior = anterior, ValorNuevo = nuevo, Origen = "UI"
        });
    }
}

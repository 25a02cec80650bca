/*
 * Loads evaluation configurations from EvaluationConfigurations by group subject or by id, and
 * inserts and updates them. Ids and timestamps are written as text and the activity mode as its
 * enum name, matching how the registered Dapper handlers parse them when rows are read back.
 * Create writes every listed column except UpdatedBy. Update rewrites the weights, values,
 * threshold and audit fields but leaves Id, GroupSubjectId and CreatedAt untouched.
 */
using DalteTix.Application.Interfaces;
using DalteTix.Domain.Entities;
using DalteTix.Infrastructure.Database;
using Dapper;

namespace DalteTix.Infrastructure.Repositories;

public class EvaluationConfigRepository : IEvaluationConfigRepository
{
    private readonly DatabaseContext _db;

    public EvaluationConfigRepository(DatabaseContext db) { _db = db; }

    public async Task<EvaluationConfiguration?> GetByGroupSubjectAsync(Guid groupSubjectId)
    {
        using var conn = _db.CreateConnection();
        // Returns null when the group subject has no configuration. If several rows match, the
        // first row SQLite returns is used.
        return await conn.QueryFirstOrDefaultAsync<EvaluationConfiguration>(
            "SELECT * FROM EvaluationConfigurations WHERE GroupSubjectId=@id",
            new { id = groupSubjectId.ToString() });
    }

    public async Task<EvaluationConfiguration?> GetByIdAsync(Guid id)
    {
        using var conn = _db.CreateConnection();
        // Returns null when no row has this id.
        return await conn.QueryFirstOrDefaultAsync<EvaluationConfiguration>(
            "SELECT * FROM EvaluationConfigurations WHERE Id=@id", new { id = id.ToString() });
    }

    public async Task CreateAsync(EvaluationConfiguration config)
    {
        using var conn = _db.CreateConnection();
        // UpdatedBy is not inserted, so a new row holds the column's default until the first
        // UpdateAsync. ModoActividades goes in by name, the form SqliteEnumHandler parses
        // case-insensitively.
        await conn.ExecuteAsync(@"
INSERT INTO EvaluationConfigurations
(Id, GroupSubjectId, PesoAsistencia, PesoActividades, PesoParticipacion, PesoDisciplina,
PesoExamenInterno, PesoExamenDepartamental, ValorAsistencia, ValorRetardo, ValorJustificada,
ValorFalta, MetaParticipacion, ModoActividades, UmbralAprobacion, CreatedAt, UpdatedAt)
VALUES (@Id, @GroupSubjectId, @PesoAsistencia, @PesoActividades, @PesoParticipacion, @PesoDisciplina,
@PesoExamenInterno, @PesoExamenDepartamental, @ValorAsistencia, @ValorRetardo, @ValorJustificada,
@ValorFalta, @MetaParticipacion, @ModoActividades, @UmbralAprobacion, @CreatedAt, @UpdatedAt)",
            new
            {
                Id = config.Id.ToString(), GroupSubjectId = config.GroupSubjectId.ToString(),
                config.PesoAsistencia, config.PesoActividades, config.PesoParticipacion, config.PesoDisciplina,
                config.PesoExamenInterno, config.PesoExamenDepartamental,
                config.ValorAsistencia, config.ValorRetardo, config.ValorJustificada, config.ValorFalta,
                config.MetaParticipacion, ModoActividades = config.ModoActividades.ToString(), config.UmbralAprobacion,
                CreatedAt = config.CreatedAt.ToString("O"), UpdatedAt = config.UpdatedAt.ToString("O")
            });
    }

    public async Task UpdateAsync(EvaluationConfiguration config)
    {
        using var conn = _db.CreateConnection();
        // Matches on Id only, so an unknown Id updates zero rows without an error. UpdatedAt is
        // written exactly as given, so the caller must set it.
        await conn.ExecuteAsync(@"
UPDATE EvaluationConfigurations SET
PesoAsistencia=@PesoAsistencia, PesoActividades=@PesoActividades, PesoParticipacion=@PesoParticipacion,
PesoDisciplina=@PesoDisciplina, PesoExamenInterno=@PesoExamenInterno, PesoExamenDepartamental=@PesoExamenDepartamental,
ValorAsistencia=@ValorAsistencia, ValorRetardo=@ValorRetardo, ValorJustificada=@ValorJustificada,
ValorFalta=@ValorFalta, MetaParticipacion=@MetaParticipacion, ModoActividades=@ModoActividades,
UmbralAprobacion=@UmbralAprobacion, UpdatedAt=@UpdatedAt, UpdatedBy=@UpdatedBy WHERE Id=@Id",
            new
            {
                Id = config.Id.ToString(),
                config.PesoAsistencia, config.PesoActividades, config.PesoParticipacion, config.PesoDisciplina,
                config.PesoExamenInterno, config.PesoExamenDepartamental,
                config.ValorAsistencia, config.ValorRetardo, config.ValorJustificada, config.ValorFalta,
                config.MetaParticipacion, ModoActividades = config.ModoActividades.ToString(),
                config.UmbralAprobacion, UpdatedAt = config.UpdatedAt.ToString("O"), config.UpdatedBy
            });
    }
}

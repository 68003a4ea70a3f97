// Stand-in for the backend server: production runs (the box and batch operations are in ProductionConfirmationService).
using ApiServer.Data;
using Microsoft.EntityFrameworkCore;
using Shared.Common.Entities;

namespace ApiServer.Services;

/// <summary>Production runs.</summary>
public class ProductionRunService(StandInDbContext db)
{
    /// <summary>The egg grader's run whose status is not "finished".</summary>
    public async Task<ProductionRun?> FindUnfinishedByEggGraderIdAsync(Guid eggGraderId, string[]? includes)
    {
        var finishedIds = await db.Set<ProductionRunStatus>().Where(s => s.Code == "finished").Select(s => s.Id).ToListAsync();
        return await db.Set<ProductionRun>().WithIncludes(includes)
            .FirstOrDefaultAsync(r => EF.Property<Guid?>(r, "EggGraderId") == eggGraderId
                && !finishedIds.Contains(EF.Property<Guid?>(r, "ProductionRunStatusId")));
    }
}

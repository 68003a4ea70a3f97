using Shared.Common.Entities;

namespace Shared.Common.Util;

public static class LotUtil
{
    /// <summary>
    /// A new raw-egg lot as laid on one day at one egg-producer site. Its code is the site code followed by the
    /// lay date as yyMMdd, so eggs of one site and day share a lot code. The server saves it with the document.
    /// </summary>
    public static Lot CreateHatcheryLot(LotType lotType, Series series, Product product, DateTime layDate,
        EggProductionSystem eggProductionSystem, string eggProducerSiteCode)
    {
        return new Lot
        {
            Code = eggProducerSiteCode + layDate.ToString("yyMMdd"),
            LotTypeId = lotType.Id,
            SeriesId = series.Id,
            ProductId = product.Id,
            EggProductionSystemId = eggProductionSystem.Id,
            EggProducerCode = eggProducerSiteCode,
            LayDate = layDate.Date,
            HasEggProducerCode = true,
            HasLayDate = true,
        };
    }
}

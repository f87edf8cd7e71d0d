/*
 * Holds four settable values, BusinessCate, BusinessId, OuId and Type, with no logic of its own.
 */
namespace Portal.Areas.OA.Models
{
    /// <summary>
    /// 流程的业务记录(TwrBusiness 加实例的 OuId)
    /// </summary>
    public class BusinessModel
    {
        public string BusinessCate { get; set; }
        public long BusinessId { get; set; }
        public long OuId { get; set; }
        public string Type { get; set; }
    }
}

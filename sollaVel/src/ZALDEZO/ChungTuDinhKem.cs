/*
 * Plain settable data holder for one attached document: target address and resource, token,
 * declaration code and name, file path, tax code, company name and file type. Every member is
 * virtual, so a subclass can override it.
 */
namespace sollaVel.ZALDEZO
{
    public class ChungTuDinhKem
    {
        public virtual string BaseUrl { get; set; }
        public virtual string Resource { get; set; }
        public virtual string MaToKhai { get; set; }
        public virtual string TenToKhai { get; set; }
        public virtual string Token { get; set;}
        public virtual string DuongDan { get; set;}
        public virtual string MaSoThue { get; set;}
        public virtual string TenCongTy { get; set;}
        public virtual string LoaiFile { get; set;}
    }
}

/*
 * Settable data holder for one XML declaration to sign and send. It holds the address, resource
 * and token, the file path and data, the form code and name, and the signature and start node
 * names. It also carries an IsCloudCa flag and a CloudCa object.
 */
namespace sollaVel.ZALDEZO
{
    public class XmlToKhai
    {
        public virtual string BaseUrl { get; set; }
        public virtual string Resource { get; set; }
        public virtual string Token { get; set;}
        public virtual string DuongDan { get; set;}
        public virtual string DataFile { get; set;}
        public virtual string LoaiFile { get; set;}
        public virtual string MaToKhai { get; set;}
        public virtual string TenToKhai { get; set;}
        public virtual string NodeSign { get; set;}
        public virtual string NodeStart { get; set;}
        public virtual bool IsCloudCa { get; set; }
        public virtual CloudCa CloudCa { get; set; }

    }
}

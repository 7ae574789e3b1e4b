/*
 * Holds the string CKy_Dvi and a NoiDung, which each new Hoso creates up front.
 */
namespace sollaVel.ZALDEZO
{
    #region H01VDP-TH/H01VDP
    public class Hoso
    {   
        public string CKy_Dvi { get; set; }
        public NoiDung NoiDung;
        public Hoso() {
            NoiDung = new NoiDung();
        }
        
    }
    #endregion
}

/*
 * Types for the labour-registration submission that GetHoSoDKLD serializes. HosoDKLD is the root,
 * and its constructor gives it an empty NoiDungDK. GetHoSoDKLD then replaces that NoiDungDK with
 * one copied field by field from a caller-filled NoiDungDKLD, and puts the FileToKhai attachment
 * list into ToKhais. Xsd and Xsi are written as XML attributes of the root rather than as child
 * elements. CKy_Dvi is set to an empty string before serializing, and afterwards the root name
 * HosoDKLD is rewritten to Hoso in the output text.
 */
using System.Xml.Serialization;
using System.Collections.Generic;

namespace sollaVel.ZALDEZO
{
    public class HosoDKLD
    {
        public NoiDungDK NoiDung { get; set; }
        [XmlAttribute("xsd")]
        public string Xsd { set; get; }
        [XmlAttribute("xsi")]
        public string Xsi { get; set; }
        public string CKy_Dvi { get; set; }

        public HosoDKLD()
        {
            this.NoiDung = new NoiDungDK();
        }
    }
    /// <summary>
    /// Mirrors NoiDungDK without ToKhais, and adds node_ky, node_start, key and noidung.
    /// GetHoSoDKLD copies none of those four into the XML.
    /// </summary>
    public class NoiDungDKLD
    {
        public string TenCoQuan { get; set; }
        public string MaCoQuan { get; set; }
        public string LoaiDoiTuong { get; set; }
        public string TenDoiTuong { get; set; }
        public string MaSoThue { get; set; }
        public string MaSoBHXH { get; set; }
        public string DienThoai { get; set; }
        public string Email { get; set; }
        public string NguoiLienHe { get; set; }
        public string DiaChi { get; set; }
        public string DiaChiLienHe { get; set; }
        public string DienThoaiLienHe { get; set; }
        public string NgayLap { get; set; }
        public string NgayDangKy { get; set; }
        public string MaZaldeZo { get; set; }
        public string TenZaldeZo { get; set; }
        public string PTNhanKetQua { get; set; }
        public string node_ky { get; set; }
        public string node_start { get; set; }
        public string key { get; set; }
        public string noidung { get; set; }
    }

    public class NoiDungDK
    {
        public string TenCoQuan { get; set; }
        public string MaCoQuan { get; set; }
        public string LoaiDoiTuong { get; set; }
        public string TenDoiTuong { get; set; }
        public string MaSoThue { get; set; }
        public string MaSoBHXH { get; set; }
        public string DienThoai { get; set; }
        public string Email { get; set; }
        public string NguoiLienHe { get; set; }
        public string DiaChi { get; set; }
        public string DiaChiLienHe { get; set; }
        public string DienThoaiLienHe { get; set; }
        public string NgayLap { get; set; }
        public string NgayDangKy { get; set; }
        public string MaZaldeZo { get; set; }
        public string TenZaldeZo { get; set; }
        public string PTNhanKetQua { get; set; }
        /// <summary>
        /// Serialized as a ToKhais element holding one child per list item. GetHoSoDKLD assigns the
        /// caller's list directly, without copying it.
        /// </summary>
        public List<FileToKhai> ToKhais { get; set; }
    }
    public class FileToKhai
    {
        public string MaToKhai { get; set; }
        public string MoTaToKhai { get; set; }
        public string TenFile { get; set; }
        public string LoaiFile { get; set; }
        /// <summary>
        /// The length is text, written exactly as the caller supplied it. It is not checked against
        /// NoiDungFile.
        /// </summary>
        public string DoDaiFile { get; set; }
        public string NoiDungFile { get; set; }
    }
}

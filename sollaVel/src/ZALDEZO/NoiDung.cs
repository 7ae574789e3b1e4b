/*
 * Object graph that GetHoSoZALDEZO fills and serializes as the declaration submission. NoiDung
 * holds three blocks: the service provider, the unit and the filing. The filing block in turn
 * holds the list of attached forms. XmlSerializer maps each public property to a child element
 * named after it. The XmlElement and XmlArray attributes here decide three things: whether a null
 * value is dropped or written as nil, the element order inside the filing block, and the item name
 * FileToKhai used inside ToKhais.
 */
using System.Xml.Serialization;
using System.Collections.Generic;

namespace sollaVel.ZALDEZO
{
    /// <summary>
    /// Content block serialized under the Hoso root by GetHoSoZALDEZO; XmlSerializer writes the public
    /// properties in declaration order.
    /// </summary>
    public class NoiDung
    {
        private BaoHiemDienTuThongTinZALDEZO thongTinZALDEZOField;

        private BaoHiemDienTuThongTinDonVi thongTinDonViField;

        private BaoHiemDienTuThongTinHoSo thongTinHoSoField;

        private object cKyDTuField;

        private string idField;

        /// <summary>
        /// Serialized as child elements in declaration order: ThongTinZALDEZO, ThongTinDonVi,
        /// ThongTinHoSo, then id. GetHoSoZALDEZO assigns the first three and never sets id, so a
        /// null id produces no element.
        /// </summary>
        public BaoHiemDienTuThongTinZALDEZO ThongTinZALDEZO { get; set; }
        public BaoHiemDienTuThongTinDonVi ThongTinDonVi { get; set; }
        public BaoHiemDienTuThongTinHoSo ThongTinHoSo { get; set; }
        public string id { get; set; }

        public NoiDung()
        {
            this.thongTinHoSoField = new BaoHiemDienTuThongTinHoSo();
            this.thongTinDonViField = new BaoHiemDienTuThongTinDonVi();
            this.thongTinZALDEZOField = new BaoHiemDienTuThongTinZALDEZO();
        }
    }

    /// <summary>
    /// Service provider block. GetHoSoZALDEZO fills both values with a fixed code and name rather
    /// than caller input.
    /// </summary>
    public class BaoHiemDienTuThongTinZALDEZO
    {

        private string maZALDEZOField;

        private string tenZALDEZOField;

        /// <summary>
        /// IsNullable = true writes a null MaZALDEZO as an element marked xsi:nil instead of leaving
        /// it out.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public string MaZALDEZO
        {
            get
            {
                return this.maZALDEZOField;
            }
            set
            {
                this.maZALDEZOField = value;
            }
        }

        /// <summary>
        /// With IsNullable = false, a null TenZALDEZO drops the element entirely. An empty string
        /// still writes an empty element.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string TenZALDEZO
        {
            get
            {
                return this.tenZALDEZOField;
            }
            set
            {
                this.tenZALDEZOField = value;
            }
        }
    }

    /// <summary>
    /// Unit block. All seven properties are marked IsNullable = false, so each null value is
    /// dropped from the output rather than written empty. This lets a caller omit a field simply by
    /// leaving it null.
    /// </summary>
    public class BaoHiemDienTuThongTinDonVi
    {

        private string tenDoiTuongField;

        private string masoBHXHField;

        private string loaiDoiTuongField;

        private string maSoThueField;

        private object nguoiKyField;

        private string dienThoaiField;

        private string coQuanQuanLyField;

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string TenDoiTuong
        {
            get
            {
                return this.tenDoiTuongField;
            }
            set
            {
                this.tenDoiTuongField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string MaSoBHXH
        {
            get
            {
                return this.masoBHXHField;
            }
            set
            {
                this.masoBHXHField = value;
            }
        }

        /// <summary>
        /// GetHoSoZALDEZO sets this to "1" and does not read ThongTinToChuc.loai_doi_tuong.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string LoaiDoiTuong
        {
            get
            {
                return this.loaiDoiTuongField;
            }
            set
            {
                this.loaiDoiTuongField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string MaSoThue
        {
            get
            {
                return this.maSoThueField;
            }
            set
            {
                this.maSoThueField = value;
            }
        }

        /// <summary>
        /// Filled from ThongTinToChuc.ten_nguoi_ky.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string NguoiKy { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string DienThoai
        {
            get
            {
                return this.dienThoaiField;
            }
            set
            {
                this.dienThoaiField = value;
            }
        }

        /// <summary>
        /// Filled from ThongTinToChuc.ma_cqql. The same value also appears as field 16 of the
        /// TaoGiaoDichToKhai line.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string CoQuanQuanLy
        {
            get
            {
                return this.coQuanQuanLyField;
            }
            set
            {
                this.coQuanQuanLyField = value;
            }
        }
    }
    /// <summary>
    /// Filing block. Every serialized member carries an explicit Order, because XmlSerializer
    /// rejects a type where only some members have one. Elements are written sorted by Order, so
    /// TenThuTuc through QuyTrinhISO come first (0 to 5) and the ToKhais array last (11). A new
    /// member therefore needs its own Order, and 6 to 10 would place it between the two groups.
    /// </summary>
    public class BaoHiemDienTuThongTinHoSo
    {
        private List<BaoHiemDienTuThongTinHoSoFileToKhai> toKhaisField;
        [XmlElement(Order = 0)]
        public string TenThuTuc { get; set; }

        [XmlElement(Order = 1)]
        public string MaThuTuc { get; set; }

        [XmlElement(Order = 2)]
        public string KyKeKhai { get; set; }

        [XmlElement(Order = 3)]
        public string NgayLap { get; set; }

        /// <summary>
        /// Copied as text from the caller's so_luong_file. It is not derived from ToKhais.Count.
        /// </summary>
        [XmlElement(Order = 4)]
        public string SoLuongFile { get; set; }

        /// <summary>
        /// GetHoSoZALDEZO sets an empty string here, which writes an empty QuyTrinhISO element
        /// rather than omitting it.
        /// </summary>
        [XmlElement(Order = 5)]
        public string QuyTrinhISO { get; set; }
        /// <summary>
        /// Starts with an empty list, so a fresh instance serializes an empty ToKhais wrapper
        /// instead of none. GetHoSoZALDEZO replaces this list with the caller's list.
        /// </summary>
        public BaoHiemDienTuThongTinHoSo()
        {
            this.toKhaisField = new List<BaoHiemDienTuThongTinHoSoFileToKhai>();
        }
        /// <summary>
        /// Written as a ToKhais wrapper element with one FileToKhai child per item. IsNullable =
        /// false on the item means a null entry is not written as an xsi:nil element.
        /// </summary>
        [XmlArray(Order = 11)]
        [XmlArrayItem("FileToKhai", IsNullable = false)]
        public List<BaoHiemDienTuThongTinHoSoFileToKhai> ToKhais
        {
            get
            {
                return this.toKhaisField;
            }
            set
            {
                this.toKhaisField = value;
            }
        }
    }
    /// <summary>
    /// One attached form: code, description, file name, type, length and content, all as text. Each
    /// of the six is marked IsNullable = false, so a null value drops its element.
    /// </summary>
    public class BaoHiemDienTuThongTinHoSoFileToKhai
    {

        private string maToKhaiField;

        private string moTaToKhaiField;

        private string tenFileField;

        private string loaiFileField;

        private string doDaiFileField;

        private string noiDungFileField;

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string MaToKhai
        {
            get
            {
                return this.maToKhaiField;
            }
            set
            {
                this.maToKhaiField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string MoTaToKhai
        {
            get
            {
                return this.moTaToKhaiField;
            }
            set
            {
                this.moTaToKhaiField = value;
            }
        }
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string TenFile
        {
            get
            {
                return this.tenFileField;
            }
            set
            {
                this.tenFileField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string LoaiFile
        {
            get
            {
                return this.loaiFileField;
            }
            set
            {
                this.loaiFileField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string DoDaiFile
        {
            get
            {
                return this.doDaiFileField;
            }
            set
            {
                this.doDaiFileField = value;
            }
        }

        /// <summary>
        /// Content is stored as a string. The serializer escapes XML special characters in it and
        /// does not otherwise transform it.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string NoiDungFile
        {
            get
            {
                return this.noiDungFileField;
            }
            set
            {
                this.noiDungFileField = value;
            }
        }
    }
}

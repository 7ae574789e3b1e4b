/*
 * Flat data record with one public property per field, each named in snake_case. Every field is a
 * string except so_luong_file, which is an int. It holds no logic, so any serializer or mapper
 * that binds by member name sees these exact names, and renaming one changes the name it is bound
 * under.
 */
namespace sollaVel.ZALDEZO
{
    public class FileHSo
    {
        public string id { get; set; }
        public string so_ho_so { get; set; }
        public string so_ho_so_bs { get; set; }
        public string ma_quy_trinh { get; set; }
        public string ten_quy_trinh { get; set; }
        public string ky_ke_khai { get; set; }
        public string phuong_an { get; set; }
        /// <summary>
        /// This is the only numeric field. Text such as "3" must be converted before it is
        /// assigned, while the other counter-like fields, for example so_lan_gui, stay strings.
        /// </summary>
        public int so_luong_file { get; set; }
        public string ten_file_ho_so { get; set; }
        public string ma_giao_dich { get; set; }
        public string user_name { get; set; }
        public string ma_don_vi { get; set; }
        public string ma_so_thue { get; set; }
        public string ma_co_quan_ql { get; set; }
        public string to_chuc_id { get; set; }
        public string ten_to_chuc { get; set; }
        public string thoi_gian_gui_zaldezo { get; set; }
        public string ma_loi { get; set; }
        public string ten_loi { get; set; }
        public string duong_dan_file_nop { get; set; }
        public string duong_dan_file_ket_qua_gd { get; set; }
        public string da_ky { get; set; }
        public string da_gui { get; set; }
        public string thoi_gian_gui_bhxh { get; set; }
        public string so_lan_gui { get; set; }
        public string loai_file { get; set; }
        public string email_nkk { get; set; }
        public string add_info_1 { get; set; }
        public string add_info_2 { get; set; }
        public string add_info_3 { get; set; }
        public string add_info_4 { get; set; }
        public string add_info_5 { get; set; }
    }
}

namespace DorveTia.IO.dat
{
    /// <summary>
    /// DAT文件格式
    /// </summary>
    public enum DatFileFormat
    {
        /// <summary>
        /// 未知
        /// </summary>
        FM_NOT_DEFINED = 0,

        /// <summary>
        /// OriginaSignaling.DLF
        /// </summary>
        FM_QC_DLF,

        /// <summary>
        /// OriginaSignal.csv
        /// </summary>
        FM_ZTE_CSV1,

        /// <summary>
        /// 中移SCA
        /// </summary>
        FM_CMCC_SCA,

        /// <summary>
        /// 联通SCA
        /// </summary>
        FM_CU_SCA,

        /// <summary>
        /// 联通SCA中兴4G
        /// </summary>
        FM_CU_SCA_ZTE_4G,

        /// <summary>
        /// 联通SCA华为4G
        /// </summary>
        FM_CU_SCA_HW_4G,

        /// <summary>
        /// 联通SCA中兴5G
        /// </summary>
        FM_CU_SCA_ZTE_5G,

        /// <summary>
        /// 联通SCA华为5G
        /// </summary>
        FM_CU_SCA_HW_5G
    }
}

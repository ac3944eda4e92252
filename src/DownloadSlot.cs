namespace FastLauncher
{
    /// <summary>
    /// Представляет слот загрузки для отдельного файла
    /// </summary>
    public class DownloadSlot
    {
        /// <summary>
        /// ID слота (0, 1, 2)
        /// </summary>
        public int SlotId { get; set; }
        
        /// <summary>
        /// Активен ли слот
        /// </summary>
        public bool IsActive { get; set; }
        
        /// <summary>
        /// Текущий размер скачанных байт
        /// </summary>
        public long CurrentBytes { get; set; }
        
        /// <summary>
        /// Общий размер файла
        /// </summary>
        public long TotalBytes { get; set; }
        
        /// <summary>
        /// Имя файла
        /// </summary>
        public string FileName { get; set; } = "";
    }
}

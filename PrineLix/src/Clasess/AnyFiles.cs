using System.Collections.Generic;

namespace PrineLix.Clasess
{
    /// <summary>
    /// Класс для хранения списка имен и пути до zip-архива с конфиг-файлами
    /// </summary>
    public class AnyFiles
    {
        /// <summary>
        /// путь до zip-архива
        /// </summary>
        public string ArchiveUrl { get; set; }
        /// <summary>
        /// Список имен, в архиве, для извлечения из него файлов
        /// </summary>
        public List<string> Names { get; set; }
    }
}

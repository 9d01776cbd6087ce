namespace MEmarket.Models
{
    /// <summary>
    /// Репозиторий приложений: адрес его properties.json и название
    /// </summary>
    public class Repository
    {
        public string Url { get; set; }
        public string Name { get; set; }
    }
}

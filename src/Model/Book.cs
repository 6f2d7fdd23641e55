/*
 * Plain data holder for one book, filled by XmlParser.GetBook. Most fields hold display strings
 * that already include their label, such as "页数:320".
 */
namespace Doubaner.Model
{
    public class Book
    {
        public string Title { get; set; }
        public string Author { get; set; }
        public string Tranlator { get; set; }
        public string Image { get; set; }
        public string Publisher { get; set; }
        public string Pubdate { get; set; }
        public string Pages { get; set; }
        public string Price { get; set; }
        public string Binding { get; set; }

        public string Rating { get; set; }
        public string NumRaters { get;set; }

        public string Summary { get; set; }
        public string AuthorIntro { get; set; }
    }
}

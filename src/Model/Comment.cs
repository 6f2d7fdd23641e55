/*
 * Plain data holder for one review: title, author, update time, summary and a rating kept as a
 * string.
 */
using System;

namespace Doubaner.Model
{
    public class Comment
    {
        public string Title { get; set; }
        public string Author { get; set; }
        public DateTime Updated { get; set; }
        public string Summary { get; set; }
        public string Rating { get; set; }
    }
}

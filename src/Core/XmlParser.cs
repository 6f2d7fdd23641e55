/*
 * Turns the XML returned by the book API into model objects. GetBook walks a forward-only
 * XmlReader through the first entry and fills a Book with display-ready strings, most of them
 * carrying a Chinese label. GetComments loads a review feed with HtmlAgilityPack and builds one
 * Comment per entry element. Both methods take the whole response text, so callers read the stream
 * to a string first.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using Doubaner.Model;
using HtmlAgilityPack;

namespace Doubaner.Core
{
    public class XmlParser
    {
        /// <summary>
        /// A null or empty attribute gives "". Otherwise one leading and one trailing comma are
        /// stripped, so ",a,b," becomes "a,b" and a lone "," becomes "".
        /// </summary>
        static string GetAttributeValue(XAttribute attr)
        {
            if (attr != null && !string.IsNullOrEmpty(attr.Value))
            {
                var v = attr.Value;
                try
                {
                    if (v.StartsWith(","))
                    {
                        v = v.Substring(1);
                    }
                    if (v.EndsWith(","))
                    {
                       v=v.Substring(0, v.Length - 1);
                    }
                }
                catch
                {
                    v= attr.Value;
                }
               
                return v;
            }
            return "";
        }

        /// <summary>
        /// A missing element gives "" instead of null.
        /// </summary>
        static string GetElementValue(XElement xelem)
        {
            if (xelem == null)
            {
                return "";
            }
            return xelem.Value;
        }

        /// <summary>
        /// 解析图书详细
        /// </summary>
        /// <param name="strXml"></param>
        /// <returns></returns>
        public static Book GetBook(string strXml)
        {
            // Any field whose element is absent stays null.
            Book book = new Book();
            XmlReader reader = XmlReader.Create(new StringReader(strXml));

            // If there is no entry element, the loop is skipped and an empty Book is returned.
            if (reader.ReadToFollowing("entry"))
            {
                // Reads to the end of the document, so repeated elements such as several authors
                // leave only the last value. ReadString stops on the end tag, so the next Read
                // reaches the following element even with no whitespace between them.
                while (reader.Read())
                {
                    if (reader.IsStartElement("title"))
                        book.Title = reader.ReadString().Trim();
                    else if (reader.IsStartElement("name"))
                        book.Author = "作者:" + reader.ReadString().Trim();
                    else if (reader.IsStartElement("link"))
                    {
                        // Attributes are read by position rather than by name. The second
                        // attribute must equal "image", and the first is then taken as the URL. A
                        // link with fewer than two attributes makes GetAttribute throw.
                        if (reader.GetAttribute(1) == "image")
                            book.Image = reader.GetAttribute(0);
                    }
                    else if (reader.IsStartElement("gd:rating"))
                        book.Rating = "评分:" + reader.GetAttribute(0);
                    else if (reader.IsStartElement("summary"))
                        book.Summary = reader.ReadString().Trim();
                    //解析 db:attribute
                    else if (reader.IsStartElement("db:attribute"))
                    {
                        // The first attribute of each db:attribute selects the field it fills.
                        // Values not listed below are skipped.
                        if (reader.GetAttribute(0) == "pages")
                            book.Pages = "页数:" + reader.ReadString().Trim();
                        else if (reader.GetAttribute(0) == "translator")
                        {
                            book.Tranlator = reader.ReadString().Trim();
                            // Only the translator gets its label conditionally, so a book with no
                            // translator shows nothing. Other fields always get their label: an
                            // empty price still becomes "定价:".
                            if (!string.IsNullOrEmpty(book.Tranlator))
                            {
                                book.Tranlator = "译者:" + book.Tranlator;
                            }
                        }
                        else if (reader.GetAttribute(0) == "price")
                            book.Price = "定价:" + reader.ReadString().Trim();
                        //出版社
                        else if (reader.GetAttribute(0) == "publisher")
                            book.Publisher = "出版社:" + reader.ReadString().Trim();
                        //出版发布时间
                        else if (reader.GetAttribute(0) == "pubdate")
                            book.Pubdate = "出版年:" + reader.ReadString().Trim();
                        //作者简介
                        else if (reader.GetAttribute(0) == "author-intro")
                            book.AuthorIntro = reader.ReadString().Trim();
                    }
                }
            }

            return book;
        }


        /// <summary>
        /// 解析短评
        /// </summary>
        /// <param name="strXml"></param>
        /// <returns></returns>
        public static ObservableCollection<Comment> GetComments(string strXml)
        {
            //轻量级的解析常规 觉得 htmlagity包足够用了
            var comments = new ObservableCollection<Comment>();
            // LoadHtml is used on the XML text. Element names with prefixes such as gd:rating are
            // looked up by their full name.
            var doc = new HtmlDocument();
            doc.LoadHtml(strXml);

            // Every entry must have updated, author/name, title and summary; a gd:rating, when
            // present, must have a value attribute. An entry without one gets an empty rating.
            var result = doc.DocumentNode.Element("feed").Elements("entry");
            Comment comment;
            foreach (var item in result)
            {
                comment = new Comment();

                // DateTime.Parse throws on text it cannot read. One bad entry aborts the whole
                // list, because there is no catch.
                comment.Updated = DateTime.Parse(item.Element("updated").InnerText);
                comment.Author = item.Element("author").Element("name").InnerText;
                comment.Title = item.Element("title").InnerText;
                comment.Summary = item.Element("summary").InnerText;
                var rating = item.Element("gd:rating");
                // A value attribute of "4" gives "4星".
                comment.Rating = rating == null ? "" : rating.Attributes["value"].Value + "星";

                comments.Add(comment); 
            }

            return comments;
        }
    }
}

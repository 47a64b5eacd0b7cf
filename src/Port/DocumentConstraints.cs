/*
 * Loads documents from a JSON file once, on first request, and serves them by their wid.
 * DocumentConstraints carries a field limit and a truncation message, which are applied to each
 * document as it loads.
 */
using SimpleJSON;
using System.Collections.Generic;
using System.IO;

namespace Port
{
    public class DocumentConstraints
    {
        public int fieldLimit { get; set; }
        public string truncationMessage { get; set; }
    }

    // file format of a json array of documents
    internal class FileDocumentSource : IDocumentSource
    {
        readonly string filename;
        readonly Dictionary<string, Document> documents = new Dictionary<string, Document>();
        readonly object locker = new object();
        readonly DocumentConstraints constraints;
        bool loaded;
        /// <summary>
        /// Holds a load failure. Once it is set, the source stays marked as loaded and serves no
        /// documents.
        /// </summary>
        System.Exception exception;

        internal FileDocumentSource(string filename, DocumentConstraints constraints = null)
        {
            this.filename = filename;
            this.constraints = constraints;
        }

        /// <summary>
        /// Triggers the load on first use. With ids, returns matches in the order asked and skips
        /// unknown ones, so ("a", "x", "a") returns a twice if a exists. With no ids, returns every
        /// document.
        /// </summary>
        public Document[] GetDocuments(params string[] elements)
        {
            if (!loaded)
            {
                LoadDocuments(constraints);
            }

            var list = new List<Document>();
            if (elements != null && elements.Length > 0)
            {
                foreach (var wid in elements)
                {
                    Document d;
                    if (documents.TryGetValue(wid, out d))
                    {
                        list.Add(d);
                    }
                }
            }
            else
            {
                foreach (var kv in documents)
                {
                    list.Add(kv.Value);
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// The loaded flag is checked again inside the lock so that concurrent first calls read the
        /// file only once. The flag is set even after a failure, so a bad file is never retried.
        /// Documents without a wid are dropped, and a repeated wid keeps the last one read.
        /// </summary>
        private void LoadDocuments(DocumentConstraints constraints)
        {
            lock (locker)
            {
                try
                {
                    if (loaded)
                    {
                        return;
                    }

                    var array = JSON.Parse(File.ReadAllText(filename));
                    foreach (var d in DocumentIo.ReadDocuments(array))
                    {
                        var wid = d.GetString("wid");
                        if (!string.IsNullOrEmpty(wid))
                        {
                            d.ApplyConstraints(constraints);
                            documents[wid] = d;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    exception = ex;
                }

                loaded = true;
            }
        }
    }
}

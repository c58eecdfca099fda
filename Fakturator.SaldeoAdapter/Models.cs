/*
 * Builds the XML payload for adding documents. Each XMLSaldeoDocument is a DOCUMENT element
 * holding year, month and attachment fields. XMLAddDocumentRequest nests a list of them under
 * ROOT/DOCUMENTS with a UTF-8 declaration, and Company pairs a program ID with a NIP.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace Fakturator.SaldeoAdapter
{
    public abstract class Models
    {
        public class Company
        {
            public string ID { get; init; }
            public string NIP { get; init; }
        }
        public class XMLSaldeoDocument : XElement
        {
            public XMLSaldeoDocument(string year, string month, string attmnt, string attmntName)
                : base("DOCUMENT",
                    new XElement("YEAR", year),
                    new XElement("MONTH", month),
                    new XElement("ATTMNT", attmnt),
                    new XElement("ATTMNT_NAME", attmntName)
                )
            {
            }
        }

        public class XMLAddDocumentRequest : XDocument
        {
            public XMLAddDocumentRequest(List<XMLSaldeoDocument> documents)
            {
                Declaration = new XDeclaration("1.0", "UTF-8", "no");
                var rootElement = new XElement("ROOT");
                var documentsElement = new XElement("DOCUMENTS");

                // Elements keep the list order, and an empty list yields an empty DOCUMENTS
                // element.
                foreach (var v in documents)
                {
                    documentsElement.Add(v);
                }

                rootElement.Add(documentsElement);
                this.Add(rootElement);
            }
        }
    }
}

/*
 * Draws point-of-sale documents as PDF files with PDFsharp: 80 mm receipt tickets, and full-page
 * orders, invoices and notes. GenerateTicket draws everything on one very tall page, then copies
 * that page onto a page cut to the height actually used. GenerateOrder, GenerateInvoice and
 * GenerateNote each run their paginating Internal method twice: the first pass only counts pages,
 * and the second prints "page/total" with the right total and saves the file. On every full page,
 * PrintOperationHeader (through PrintHeader) draws the top and the table frame, a footer method
 * fills the area from 230 mm down, and PrintArticleLine rows fill the space between. Every drawing
 * position goes through mm, so all the layout numbers are millimetres measured from the top-left
 * corner of the page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

using POSLib;


namespace POSSvr
{
    /// <summary>
    /// Holds the shared fonts and the static drawing helpers. The helpers pass a running Y position
    /// in millimetres from one call to the next, and each call returns the Y at which the next one
    /// should continue.
    /// </summary>
    class BasePdf
    {
        /// <summary>
        /// The family names are protected, so derived classes can build fonts of their own in the
        /// same families.
        /// </summary>
        protected static string fontFamilyCourier = "Courier New";
        protected static string fontFamilyArial = "Arial";
        protected static string fontFamilyVerdana = "Verdana";

        /// <summary>
        /// The fonts are built once when the type is initialised and are shared by every document
        /// drawn later: 16 pt bold for headlines, 12 pt for subheaders, 10 pt for body text and 7
        /// pt for small print.
        /// </summary>
        private static XFont fontHeader = new XFont(fontFamilyVerdana, 16, XFontStyleEx.Bold);
        private static XFont fontSubheader = new XFont(fontFamilyVerdana, 12, XFontStyleEx.Regular);
        private static XFont fontTextBold = new XFont(fontFamilyVerdana, 10, XFontStyleEx.Bold);
        private static XFont fontText = new XFont(fontFamilyVerdana, 10, XFontStyleEx.Regular);
        private static XFont fontTextSmall = new XFont(fontFamilyVerdana, 7, XFontStyleEx.Regular);
        /// <summary>
        /// Courier is monospaced, and the ticket code depends on that: it lines up its columns by
        /// padding text with spaces or dots, which only works when every character has the same
        /// width.
        /// </summary>
        protected static XFont fontTicket = new XFont(fontFamilyCourier, 9, XFontStyleEx.Bold);


        /// <summary>
        /// Builds a relative folder path of the form year\quarterT\MMdd\ with backslash separators.
        /// For example, on the 14th of May the month 5 gives Math.Ceiling(5 / 3.0) = 2, so the
        /// middle part is "2T" and the last part is "0514".
        /// </summary>
        public static string GeneratePdfFolder()
        {
            return DateTime.Now.Year + "\\" + Math.Ceiling((double)DateTime.Now.Month / 3) + "T\\" + DateTime.Now.ToString("MMdd") + "\\";
        }


        /// <summary>
        /// Writes a receipt to paths.serverPath in two stages. It first draws the whole receipt on
        /// an 80 × 800 mm page and saves that to a temporary ".toCrop" file. It then reopens that
        /// page as a form, draws it onto a new page only as tall as the content, saves the new
        /// document and deletes the temporary file.
        /// </summary>
        public static void GenerateTicket(DocPaths paths, DbItem enterprise, Operation operation)
        {
            // Create a new PDF document
            PdfDocument document = new PdfDocument();
            // An invoice whose document_type is ticket_doc is titled with the translation of
            // "ticket". Any other operation is titled with the translation of its operation_type,
            // and the code is appended to either.
            document.Info.Title = Translator.Translate((operation.operation_type == "invoice" && operation.document_type == "ticket_doc" ? "ticket" : operation.operation_type)) + " " + operation.code;
            long numArticles = operation.articles.count;

            // Create an empty page
            PdfPage page = document.AddPage();
            // The height of 800 mm is only a drawing canvas, tall enough that long receipts are
            // not clipped. The real height is set after cropping.
            page.Width = mm(80);
            page.Height = mm(800);

            // Get an XGraphics object for drawing
            XGraphics gfx = XGraphics.FromPdfPage(page);
            // Whether to show discounts is decided once for the whole ticket, so the column labels
            // drawn by the header and the layout of every article row match.
            bool showDiscount = hasDiscount(operation);

            int baseY;
            // Header, articles and footer are chained through baseY. Each call starts where the
            // previous one ended, so the order of these calls is the vertical order on the
            // receipt.
            baseY = PrintTicketHeader(gfx, operation, enterprise, showDiscount);

            for (int i = 0; i < numArticles; i++)
            {
                baseY = DrawTicketArticle(gfx, baseY, operation.articles.items[i], showDiscount);
            }

            // After the footer, baseY is the lowest used position in millimetres, and it decides
            // the cropped page height.
            baseY = PrintTicketFooter(gfx, baseY, operation);

            // store PDF document without cropping
            document.Save(paths.serverPath + ".toCrop");


            // Closing the Document
            document.Close();

            // The form has to be read from the saved file, so the first document must be saved
            // before this line.
            XPdfForm form = XPdfForm.FromFile(paths.serverPath + ".toCrop");

            PdfDocument document2 = new PdfDocument();
            page = document2.AddPage();
            page.Width = mm(80);
            // The cropped page is 10 mm taller than the content. For example, a final baseY of 150
            // gives a page 160 mm tall.
            page.Height = mm(baseY + 10);

            gfx = XGraphics.FromPdfPage(page);
            XRect rect = new XRect(0, 0, mm(80), mm((baseY + 10) * 4));

            // The form is drawn at the origin, so every element keeps its position. Whatever lay
            // below the new page height on the tall page falls off the cropped page, and that area
            // was blank.
            gfx.DrawImage(form, 0, 0);

            document2.Save(paths.serverPath);
            document2.Close();
            // The form is disposed before the file it was read from is deleted.
            form.Dispose();

            File.Delete(paths.serverPath + ".toCrop");
        }

        /// <summary>
        /// Draws the top of the receipt: star banners, the document title and enterprise lines
        /// centred, the number and date, an optional delivery date, the client or provider, and the
        /// column caption. Every drawn line first moves yPos down 5 mm through the inline yPos +=
        /// height. The method returns the Y of the dashed rule.
        /// </summary>
        protected static int PrintTicketHeader(XGraphics gfx, Operation op, DbItem enterprise, bool showDiscount)
        {
            int yPos = 10;
            int x = 4;
            int height = 5;

            // Centred text is placed in a rectangle 70 mm wide with zero height, starting 4 mm
            // from the left, so it centres between 4 and 74 mm. With BaseLine alignment, the Y
            // value is the text baseline.
            XStringFormat format = new XStringFormat();
            format.LineAlignment = XLineAlignment.BaseLine;
            format.Alignment = XStringAlignment.Center;

            gfx.DrawString("***************************************", fontTicket, XBrushes.Black, mm(x), mm(yPos));

            // Invoices and refunds get fixed translated titles. Any other type is shown as its
            // translated operation_type in upper case.
            if (op.operation_type == "invoice")
            {
                gfx.DrawString(Translator.Translate("SIMPLIFIED INVOICE"), fontTicket, XBrushes.Black, new XRect(new XPoint(mm(x), mm(yPos += height)), new XSize(mm(70), 0)), format);
            }
            else if (op.operation_type == "refund")
            {
                gfx.DrawString(Translator.Translate("SIMPLIFIED REFUND"), fontTicket, XBrushes.Black, new XRect(new XPoint(mm(x), mm(yPos += height)), new XSize(mm(70), 0)), format);
            }
            else
            {
                gfx.DrawString(Translator.Translate(op.operation_type).ToUpper(), fontTicket, XBrushes.Black, new XRect(new XPoint(mm(x), mm(yPos += height)), new XSize(mm(70), 0)), format);
            }

            // ToString is called directly on these enterprise values, so each one must be
            // non-null.
            gfx.DrawString(enterprise["trade_mark"].ToString(), fontTicket, XBrushes.Black, new XRect(new XPoint(mm(x), mm(yPos += height)), new XSize(mm(70), 0)), format);
            gfx.DrawString(enterprise["name"].ToString(), fontTicket, XBrushes.Black, new XRect(new XPoint(mm(x), mm(yPos += height)), new XSize(mm(70), 0)), format);
            gfx.DrawString(enterprise["phone"].ToString(), fontTicket, XBrushes.Black, new XRect(new XPoint(mm(x), mm(yPos += height)), new XSize(mm(70), 0)), format);
            gfx.DrawString(enterprise["fiscal_id"].ToString(), fontTicket, XBrushes.Black, new XRect(new XPoint(mm(x), mm(yPos += height)), new XSize(mm(70), 0)), format);

            gfx.DrawString("***************************************", fontTicket, XBrushes.Black, mm(x), mm(yPos += height));
            gfx.DrawString(Translator.Translate("SI_Num") + op.code, fontTicket, XBrushes.Black, mm(x), mm(yPos += height));
            // When date is null, the ?. calls produce empty text instead of throwing. The "Hora:"
            // label is literal text and is not translated.
            gfx.DrawString(Translator.Translate("SI_Date") + op.date?.ToString(Server.Config.dateFormat) + "  Hora: " + op.date?.ToShortTimeString(), fontTicket, XBrushes.Black, mm(x), mm(yPos += height));

            // On tickets, the delivery date is printed only for orders that have one.
            if (op.operation_type == "order" && op.delivery_date != null)
            {
                gfx.DrawString(Translator.Translate("delivery_date") + ": " + op.delivery_date.Value.ToString(Server.Config.dateFormat), fontTicket, XBrushes.Black, mm(x), mm(yPos += height));
            }


            // A Sale shows its client. Anything else is cast to Purchase, so any other Operation
            // subtype would throw InvalidCastException here.
            if (op is Sale)
            {
                Sale sale = (Sale)op;
                gfx.DrawString(Translator.Translate("SI_Client") + sale.client["name"], fontTicket, XBrushes.Black, mm(x), mm(yPos += height));
                // The client's fiscal id is printed only when it is not null, "", "-" or "0".
                // These values are treated as meaning there is no id.
                if (sale.client["fiscal_id"] != null && sale.client["fiscal_id"].ToString() != "" &&
                    sale.client["fiscal_id"].ToString() != "-" && sale.client["fiscal_id"].ToString() != "0")
                    gfx.DrawString(Translator.Translate("SI_NIF") + sale.client["fiscal_id"], fontTicket, XBrushes.Black, mm(x), mm(yPos += height));
            }
            else
            {
                Purchase purchase = (Purchase)op;
                gfx.DrawString(Translator.Translate("provider") + ": " + purchase.provider["name"], fontTicket, XBrushes.Black, mm(x), mm(yPos += height));
                if (purchase.provider["fiscal_id"] != null && purchase.provider["fiscal_id"].ToString() != "" &&
                    purchase.provider["fiscal_id"].ToString() != "-" && purchase.provider["fiscal_id"].ToString() != "0")
                    gfx.DrawString(Translator.Translate("SI_NIF") + purchase.provider["fiscal_id"], fontTicket, XBrushes.Black, mm(x), mm(yPos += height));
            }

            // Leaves a blank 5 mm line before the column caption.
            yPos += height;

            // The two captions are separate translation keys, matching the two column layouts in
            // DrawTicketArticle: with a discount column and without one.
            if (showDiscount)
            {
                gfx.DrawString(Translator.Translate("SI_ARTS_Detais"), fontTicket, XBrushes.Black, mm(x), mm(yPos += height));
            } 
            else
            {
                gfx.DrawString(Translator.Translate("SI_ARTS_Detais_no_dt"), fontTicket, XBrushes.Black, mm(x), mm(yPos += height));
            }

            gfx.DrawString("---------------------------------------", fontTicket, XBrushes.Black, mm(x), mm(yPos += height));

            // The returned Y is the dashed rule itself, and DrawTicketArticle moves down 5 mm
            // before drawing its first row.
            return yPos;
        }

        /// <summary>
        /// Draws an order in two passes over fresh documents. The first pass only finds out how
        /// many pages are needed, so the second can print the correct "page/total" numbering.
        /// </summary>
        internal static void GenerateOrder(DocPaths paths, DbItem enterprise, Sale order)
        {
            // Create a new PDF document
            PdfDocument document = new PdfDocument();
            document.Info.Title = Translator.Translate("order") + "_" + order["code"];

            // Pass 1 to calculate  total pages
            int totalPages = 0;
            // In pass 1, totalPages is 0, so every header shows "n/0". That document is thrown
            // away, and only the count that comes back through ref is kept.
            GenerateOrderInternal(enterprise, order, document, ref totalPages);
            // The pass-1 document is closed without being saved.
            document.Close();

            // Pass 2 to write total pages and store PDF
            document = new PdfDocument();
            document.Info.Title = Translator.Translate("order") + "_" + order["code"];
            // Pass 2 works on the same data, so it breaks pages at exactly the same articles as
            // pass 1.
            GenerateOrderInternal(enterprise, order, document, ref totalPages);

            document.Save(paths.serverPath);
        }

        /// <summary>
        /// Lays out the pages: each page gets the header, the footer and as many article rows as
        /// fit above 205 mm. The pages used come back through numPages.
        /// </summary>
        private static void GenerateOrderInternal(DbItem enterprise, Sale order, PdfDocument document, ref int numPages)
        {
            long numArticles = order.articles.count;
            int y;
            int numPage = 0, articleNumber = 0;

            // Because this is a do-while loop, at least one page is drawn even when there are no
            // articles.
            do
            {
                // Create an empty page
                PdfPage pageInfo = document.AddPage();

                // Get an XGraphics object for drawing
                XGraphics gfx = XGraphics.FromPdfPage(pageInfo);

                // Print the header
                y = PrintOperationHeader(gfx, order, enterprise, (numPage + 1), numPages);


                // Print the footer
                PrintOrderNoteFooter(gfx, order, (numPage + 1));


                // PrintOperationHeader returns the top of the table header row, and the first
                // article baseline sits 10 mm below it.
                y += 10;
                // Print article lines
                while (y < 205 && articleNumber < numArticles)
                {
                    // hasDiscount scans all articles on every row. The answer is the same for
                    // every row, so all rows use the same column layout.
                    y = PrintArticleLine(gfx, order.operation_type, order.articles.items[articleNumber], y, hasDiscount(order));
                    articleNumber++;
                }

                // "(...)" is drawn under the last row when articles remain for the next page.
                if (numArticles != articleNumber)
                    gfx.DrawString("(...)", fontText, XBrushes.Black, mm(7.5), mm(y));

                numPage++;
            }
            while (articleNumber < numArticles);

            // The page count is written back through ref, and GenerateOrder feeds it into the
            // second pass.
            numPages = numPage;
        }

        /// <summary>
        /// Returns true when any article has a non-null discount other than zero. The cast requires
        /// the stored discount to be a boxed decimal.
        /// </summary>
        private static bool hasDiscount(Operation order)
        {
            bool hasDiscount = false;
            order.articles.items.ForEach(delegate (DbItem item) {
                if (item["discount"] != null && (decimal)item["discount"] != 0)
                {
                    hasDiscount = true;
                    // This return only ends the delegate call for this item. ForEach still visits
                    // the remaining items, but the flag, once set to true, stays true.
                    return;
                }
            });
            return hasDiscount;
        }

        /// <summary>
        /// Draws one receipt article as two lines: a numeric row, with code, count, price, optional
        /// discount % and total, and below it a name line. It returns baseY moved down by 5 + 4 + 2
        /// = 11 mm.
        /// </summary>
        protected static int DrawTicketArticle(XGraphics gfx, int baseY, Dictionary<string, object> article, bool showDiscount)
        {
            int x = 4;
            int height = 5;
            bool cut = false;

            string code = article["code"].ToString();

            // A code longer than 10 characters is cut to 9 characters plus "…". For example,
            // "ABCDEFGHIJK" becomes "ABCDEFGHI…". The cut flag then moves the full code onto the
            // name line.
            if (code.Length > 10)
            {
                cut = true;
                code = code.Substring(0, 9) + "…";
            }
            gfx.DrawString(code, fontTicket, XBrushes.Black, mm(x), mm(baseY += height));

            // All parts of the numeric row are drawn at the same baseline and the same X. The
            // leading spaces in the monospaced font push each value into its column: count after
            // 11 spaces, price after 17 or 22 spaces, discount after 26 and total after 33.
            gfx.DrawString("           " + ((decimal)article["count"]).ToString("0.##"), fontTicket, XBrushes.Black, mm(x), mm(baseY));

            // When discounts are shown, the price moves left, from 22 to 17 spaces, to make room
            // for the discount percentage.
            if (showDiscount)
            {
                gfx.DrawString("                 " + ((decimal)article["priceWithTax"]).ToString("0.##"), fontTicket, XBrushes.Black, mm(x), mm(baseY));

                gfx.DrawString("                          " + ((decimal)article["discount100"]).ToString("0.##") + "%", fontTicket, XBrushes.Black, mm(x), mm(baseY));
            } else
            {
                gfx.DrawString("                      " + ((decimal)article["priceWithTax"]).ToString("0.##"), fontTicket, XBrushes.Black, mm(x), mm(baseY));
            }

            // The total always shows two decimals, while the "0.##" format used for the other
            // values drops trailing zeros, so 2.50 prints as "2.5".
            gfx.DrawString("                                 " + ((decimal)article["total"]).ToString("0.00"), fontTicket, XBrushes.Black, mm(x), mm(baseY));

            // The name line is made of the full code (only when it was cut), the name, and " -
            // comment" when the comment is not empty.
            string name =
                (cut ? article["code"] + " - " : "") +
                article["name"] +
                (DbItem.IsEmpty(article["comment"]) ? "" : " - " + article["comment"]);

            // The name line is capped at 40 characters by keeping 39 and adding "…".
            if (name.Length > 40)
            {
                name = name.Substring(0, 39) + "…";
            }

            // The name line sits 4 mm below the numeric row, one less than the usual 5 mm.
            gfx.DrawString(name, fontTicket, XBrushes.Black, mm(x), mm(baseY += (height - 1)));

            // Adds a 2 mm gap before the next article.
            baseY += 2;

            return baseY;
        }

        /// <summary>
        /// Draws the receipt totals, tax breakdown, payments and, for notes, a signature box, and
        /// returns the Y below them. Each value is left-padded with dots to a fixed width so
        /// amounts line up. For example, a total of 12.5 becomes "12.50" and then ".......12.50".
        /// </summary>
        protected static int PrintTicketFooter(XGraphics gfx, int baseY, Operation op)
        {
            int x = 2;
            int height = 5;

            baseY += height;
            gfx.DrawString("---------------------------------------", fontTicket, XBrushes.Black, mm(x+2), mm(baseY));
            baseY += height;
                       
            // The gross sum and the discount lines are printed only when a global discount
            // percentage above zero is set.
            if (op.discount100 > 0)
            {
                gfx.DrawString(Translator.Translate("SI_Sum") + op.totals.gross.ToString("0.00").PadLeft(12, '.') + " " + Server.Config.currency, fontTicket, XBrushes.Black, mm(x), mm(baseY += height));
                gfx.DrawString(Translator.Translate("SI_Dis%") + op.discount100.ToString().PadLeft(10, '.') + "%", fontTicket, XBrushes.Black, mm(x), mm(baseY += height));
                gfx.DrawString(Translator.Translate("SI_Dis") + op.totals.discount.ToString("0.00").PadLeft(12, '.') + " " + Server.Config.currency, fontTicket, XBrushes.Black, mm(x), mm(baseY));
                baseY += height;
            }

            // Draws one block per tax rate in op.basis: rate, basis and tax, then a surcharge line
            // when it applies, then a blank 5 mm line.
            foreach (SaleBasis _Basis in op.basis.Values)
            {
                gfx.DrawString(Translator.Translate("SI_Tax_Type") + _Basis.tax100.ToString().PadLeft(12, '.') + " %", fontTicket, XBrushes.Black, mm(x), mm(baseY += height));
                gfx.DrawString(Translator.Translate("SI_Basis") + _Basis.basis.ToString("0.00").PadLeft(12, '.') + " " + Server.Config.currency, fontTicket, XBrushes.Black, mm(x), mm(baseY += height));
                gfx.DrawString(Translator.Translate("SI_Tax") + _Basis.tax.ToString("0.00").PadLeft(12, '.') + " " + Server.Config.currency, fontTicket, XBrushes.Black, mm(x), mm(baseY += height));
                // The surcharge line needs a Sale whose "client" entry is a DbItem with a boolean
                // "surcharge" set to true. Both casts throw if those types do not match.
                if (op is Sale && (bool)((DbItem)op["client"])["surcharge"])
                    gfx.DrawString(Translator.Translate("SI_Surcharge") + _Basis.surcharge.ToString("0.00").PadLeft(12, '.') + " " + Server.Config.currency, fontTicket, XBrushes.Black, mm(x), mm(baseY += height));
                baseY += height;
            }

            gfx.DrawString(Translator.Translate("SI_TOTAL") + op.totals.total.ToString("0.00").PadLeft(12, '.') + " " + Server.Config.currency, fontTicket, XBrushes.Black, mm(x), mm(baseY += height));

            // With null payments, the ?. comparison is false, so the whole payment section is
            // skipped.
            if (op.payments?.count > 0)
            {
                foreach (DbItem pay in op.payments.items)
                {
                    gfx.DrawString(Translator.Translate("SI_PAYED") + pay["given_amount"].ToString().PadLeft(12, '.') + " " + Server.Config.currency, fontTicket, XBrushes.Black, mm(x), mm(baseY += height));
                    // Change is printed only when given_amount is neither empty nor "0". Change is
                    // given_amount minus the total: for example, 20 given against 12.50 gives
                    // 7.50.
                    if ((pay["given_amount"] ?? "").ToString() != "" && (pay["given_amount"] ?? "").ToString() != "0")
                    {
                        gfx.DrawString(Translator.Translate("SI_CHANGE") + (Convert.ToDecimal(pay["given_amount"] ?? "0") - op.totals.total).ToString("0.00").PadLeft(12, '.') + " " + Server.Config.currency, fontTicket, XBrushes.Black, mm(x), mm(baseY += height));
                    }
                    baseY += height;
                    gfx.DrawString(Translator.Translate("SI_Payment_Type") + Translator.Translate(pay["type"].ToString()), fontTicket, XBrushes.Black, mm(x), mm(baseY += height));
                    baseY += height;
                }
            }

            // Notes end with a box for the client's signature, drawn with dashes and pipe
            // characters in 3 mm steps. The agreement label shares a baseline with the first side
            // row, so it appears inside the box.
            if (op.operation_type == "note")
            {
                baseY += height;
                baseY += height;
                gfx.DrawString("----------------------------------------", fontTicket, XBrushes.Black, mm(x), mm(baseY));
                baseY += 3;
                gfx.DrawString("  " + Translator.Translate("client_agreement"), fontTicket, XBrushes.Black, mm(x), mm(baseY));
                gfx.DrawString("|                                      |", fontTicket, XBrushes.Black, mm(x), mm(baseY));
                baseY += 3;
                gfx.DrawString("|                                      |", fontTicket, XBrushes.Black, mm(x), mm(baseY));
                baseY += 3;
                gfx.DrawString("|                                      |", fontTicket, XBrushes.Black, mm(x), mm(baseY));
                baseY += 3;
                gfx.DrawString("|                                      |", fontTicket, XBrushes.Black, mm(x), mm(baseY));
                baseY += 3;
                gfx.DrawString("|                                      |", fontTicket, XBrushes.Black, mm(x), mm(baseY));
                baseY += 3;
                gfx.DrawString("|                                      |", fontTicket, XBrushes.Black, mm(x), mm(baseY));
                baseY += 3;
                gfx.DrawString("----------------------------------------", fontTicket, XBrushes.Black, mm(x), mm(baseY));
            }

            // Adds a final 5 mm margin. GenerateTicket adds 10 mm more when it sets the page
            // height.
            baseY += height;

            return baseY;
        }


        /// <summary>
        /// Draws an invoice in the same two-pass way as GenerateOrder. Only the second document
        /// gets a title, because it is the only one saved.
        /// </summary>
        public static void GenerateInvoice(DocPaths paths, DbItem enterprise, Operation invoice)
        {
            // Pass 1 to calculate total pages
            PdfDocument document = new PdfDocument();
            int totalPages = 0;
            GenerateInvoiceInternal(enterprise, invoice, document, ref totalPages);
            document.Close();

            // Pass 2 to write total pages and store PDF
            document = new PdfDocument();
            // The title is "refund" when operation_type is refund, otherwise "ticket" for a
            // ticket_doc, and "invoice" in any other case.
            document.Info.Title = Translator.Translate(invoice.operation_type == "refund" ? "refund" : invoice.document_type == "ticket_doc" ? "ticket" : "invoice") + "_" + invoice["code"];
            GenerateInvoiceInternal(enterprise, invoice, document, ref totalPages);
            document.Save(paths.serverPath);
        }

        /// <summary>
        /// Lays out invoice pages like GenerateOrderInternal, and also inserts a note caption line
        /// wherever the articles move from one note to the next.
        /// </summary>
        private static void GenerateInvoiceInternal(DbItem enterprise, Operation invoice, PdfDocument document, ref int numPages)
        {
            long numArticles = invoice.articles.count;
            int y;
            int numPage = 0, articleNumber = 0;
            DbItem lastArticle = null, article = null;
            // Worked out once: note captions are printed only when the invoice has at least one
            // entry in note_ids.
            bool hasNotes = invoice.note_ids?.Keys.Count > 0;

            do
            {
                // Create an empty page
                PdfPage pageInfo = document.AddPage();

                // Get an XGraphics object for drawing
                XGraphics gfx = XGraphics.FromPdfPage(pageInfo);

                // Print the header
                if (invoice.operation_type == null || invoice.operation_type == "")
                {
                    // An empty operation_type is set to "invoice" on the invoice object itself.
                    // The change already applies in pass 1 and stays on the object after this
                    // method returns.
                    invoice.operation_type = "invoice";
                }
                y = PrintOperationHeader(gfx, invoice, enterprise, (numPage + 1), numPages);


                // Print the footer
                PrintInvoiceFooter(gfx, (numPage + 1), invoice);

                // The note map is read through the indexer and must be a Dictionary<string,
                // string> of note id to display text, or the cast throws.
                Dictionary<string, string> notes = (Dictionary<string, string>)invoice["note_ids"];
                y += 10;

                // Print article lines
                while (y < 205 && articleNumber < numArticles)
                {
                    article = invoice.articles.items[articleNumber];

                    // A caption is printed before the first article and whenever an article's
                    // note_id differs from the one before it. lastArticle is kept across pages, so
                    // a note group that continues onto the next page gets no second caption.
                    // Articles need to be grouped by note_id to get one caption per note.
                    if (hasNotes && (lastArticle == null || (lastArticle["note_id"].ToString() != article["note_id"].ToString())))
                    {
                        // The Dictionary indexer throws KeyNotFoundException if an article's
                        // note_id is not a key of note_ids.
                        y = PrintNoteLine(gfx, notes[article["note_id"].ToString()], y);
                    }

                    // operation_type is passed through because PrintArticleLine prints the
                    // order_code column only outside orders.
                    y = PrintArticleLine(gfx, invoice.operation_type, article, y, hasDiscount(invoice));
                    lastArticle = article;
                    articleNumber++;
                }

                if (articleNumber != numArticles)
                    gfx.DrawString("(...)", fontText, XBrushes.Black, mm(7.5), mm(y));

                numPage++;
            }
            while (articleNumber < numArticles);

            numPages = numPage;
        }

        /// <summary>
        /// Draws the full page header: the issuer and counterparty blocks, reference lines for
        /// related notes or invoices, the table frame and the column titles. It returns the Y of
        /// the top of the table header row.
        /// </summary>
        private static int PrintOperationHeader(XGraphics gfx, Operation operation, DbItem enterprise, int page, int numPages)
        {
            XStringFormat format = new XStringFormat();
            format.Alignment = XStringAlignment.Far;
            format.LineAlignment = XLineAlignment.BaseLine;

            // PrintHeader returns the lower of its two column bottoms, and the lines below start
            // from there.
            int maxBottomSubHeader = PrintHeader(gfx, operation, enterprise, page, numPages);

            // Draw references
            if (operation.note_ids != null && operation.note_ids.Keys.Count > 0)
            {
                // Related document codes are joined with commas onto one line. Each reference line
                // moves down 7 mm.
                string txt = string.Join<string>(",", operation.note_ids.Values.ToArray<string>());
                if (txt != "")
                {
                    // Orders label the list as notes they were served in. Other operations use the
                    // plain "notes" label.
                    gfx.DrawString((operation.operation_type == "order" ? Translator.Translate("served_in_notes") : Translator.Translate("notes")) + txt, fontText, XBrushes.Black, mm(5), mm(maxBottomSubHeader += 7));
                }
            }

            if (operation is Sale)
            {
                Sale sale = (Sale)operation;
                if (sale.invoice_ids != null && sale.invoice_ids.Keys.Count > 0)
                {
                    string txt = string.Join<string>(",", sale.invoice_ids.Values.ToArray<string>());
                    if (txt != "")
                    {
                        gfx.DrawString(Translator.Translate("served_in_invoices") + txt, fontText, XBrushes.Black, mm(5), mm(maxBottomSubHeader += 7));
                    }
                }
            }

            // Leaves a 5 mm gap above the table.
            maxBottomSubHeader += 5;

            // Draw table header.
            gfx.DrawRectangle(new XPen(XColors.Black, 0.5), mm(5), mm(maxBottomSubHeader), mm(200), mm(5.5));
            // The outer frame runs from the table top down to 228 mm, just above the footer that
            // starts at 230 mm. Its height is therefore 228 minus the header bottom.
            gfx.DrawRectangle(new XPen(XColors.Black, 0.5), mm(5), mm(maxBottomSubHeader), mm(200), mm(228 - maxBottomSubHeader));

            // client - visit with order
            if ((bool)(operation["order_sale"] ?? false))
            {
                gfx.DrawString(Translator.Translate("code"), fontTextBold, XBrushes.Black, mm(6), mm(maxBottomSubHeader + 4));
                gfx.DrawString(Translator.Translate("order"), fontTextBold, XBrushes.Black, mm(33), mm(maxBottomSubHeader + 4));
                gfx.DrawString(Translator.Translate("description"), fontTextBold, XBrushes.Black, mm(53), mm(maxBottomSubHeader + 4));
                // These titles are right-aligned (Far) at 140, 156, 171, 185 and 203 mm, the same
                // right edges PrintArticleLine uses for its values.
                gfx.DrawString(Translator.Translate("ammount"), fontTextBold, XBrushes.Black, mm(140), mm(maxBottomSubHeader + 4), format);
                gfx.DrawString(Translator.Translate("price"), fontTextBold, XBrushes.Black, mm(156), mm(maxBottomSubHeader + 4), format);
                gfx.DrawString(Translator.Translate("tax") + "%", fontTextBold, XBrushes.Black, mm(171), mm(maxBottomSubHeader + 4), format);
                gfx.DrawString(Translator.Translate("DIS") + "%", fontTextBold, XBrushes.Black, mm(185), mm(maxBottomSubHeader + 4), format);
                gfx.DrawString(Translator.Translate("total"), fontTextBold, XBrushes.Black, mm(203), mm(maxBottomSubHeader + 4), format);
            }
            else
            // client - visit without order
            {
                gfx.DrawString(Translator.Translate("code"), fontTextBold, XBrushes.Black, mm(6), mm(maxBottomSubHeader + 4));
                gfx.DrawString(Translator.Translate("description"), fontTextBold, XBrushes.Black, mm(43), mm(maxBottomSubHeader + 4));
                gfx.DrawString(Translator.Translate("ammount"), fontTextBold, XBrushes.Black, mm(140), mm(maxBottomSubHeader + 4), format);
                gfx.DrawString(Translator.Translate("price"), fontTextBold, XBrushes.Black, mm(156), mm(maxBottomSubHeader + 4), format);
                gfx.DrawString(Translator.Translate("tax") + "%", fontTextBold, XBrushes.Black, mm(171), mm(maxBottomSubHeader + 4), format);
                gfx.DrawString(Translator.Translate("DIS") + "%", fontTextBold, XBrushes.Black, mm(185), mm(maxBottomSubHeader + 4), format);
                gfx.DrawString(Translator.Translate("total"), fontTextBold, XBrushes.Black, mm(203), mm(maxBottomSubHeader + 4), format);
            }

            // The caller adds 10 mm to this value to get the first row's baseline.
            return maxBottomSubHeader;
        }


        /// <summary>
        /// Draws the left block, for the party that issues the document, and the right block, with
        /// the page number, document data and the other party. It returns whichever column ends
        /// lower.
        /// </summary>
        private static int PrintHeader(XGraphics gfx, Operation operation, DbItem enterprise, int page, int numPages)
        {
            XStringFormat format = new XStringFormat();
            format.Alignment = XStringAlignment.Far;
            format.LineAlignment = XLineAlignment.BaseLine;

            int baseX = 35;
            int baseY = 10;
            int maxBottomSubHeader = 0;

            // Draw emitent data.
            if (operation is Sale)
            {
                // For a Sale, the enterprise is the issuer: a 25 × 25 mm logo at the top left,
                // with text starting at 35 mm. The using block disposes the image after drawing.
                using (XImage logo = XImage.FromFile(Server.Config.Server.ImagesFolder + "logoDoc.png"))
                    gfx.DrawImage(logo, XUnit.FromMillimeter(5), XUnit.FromMillimeter(5), XUnit.FromMillimeter(25), XUnit.FromMillimeter(25));

                // With a trade mark, the trade mark is the headline and the legal name follows in
                // body text, so the fiscal id lands at 21 mm. Without one, the name is the
                // headline and the fiscal id lands at 16 mm.
                if (enterprise["trade_mark"] != null && enterprise["trade_mark"].ToString() != "")
                {
                    gfx.DrawString(enterprise["trade_mark"].ToString(), fontHeader, XBrushes.Black, mm(baseX), mm(baseY));
                    gfx.DrawString(enterprise["name"].ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY += 6));
                    baseY += 5;
                }
                else
                {
                    gfx.DrawString(enterprise["name"].ToString(), fontHeader, XBrushes.Black, mm(baseX), mm(baseY));
                    baseY += 6;
                }

                gfx.DrawString(enterprise["fiscal_id"].ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY));
                gfx.DrawString(enterprise["address"].ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY += 5));
                gfx.DrawString((enterprise["postal_code"].ToString() + " " + enterprise["city"]).ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY += 5));
                gfx.DrawString(enterprise["province"].ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY += 5));
                gfx.DrawString(enterprise["phone"].ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY += 5));
                gfx.DrawString(enterprise["email"].ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY += 5));
                gfx.DrawString(enterprise["web"].ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY += 5));
            }
            else
            {
                // Any non-Sale is treated as a Purchase: the provider goes on the left at 5 mm
                // with no logo, and the enterprise moves to the right column.
                baseX = 5;
                DbItem provider = ((Purchase)operation).provider;
                if (provider["trace_mark"] != null && provider["trace_mark"].ToString() != "")
                {
                    gfx.DrawString(provider["trace_mark"].ToString(), fontHeader, XBrushes.Black, mm(baseX), mm(baseY));
                    gfx.DrawString(provider["name"].ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY += 6));
                    baseY += 5;
                }
                else
                {
                    gfx.DrawString(provider["name"].ToString(), fontHeader, XBrushes.Black, mm(baseX), mm(baseY));
                    baseY += 6;
                }
                
                gfx.DrawString(provider["fiscal_id"].ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY));
                gfx.DrawString(provider["address"].ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY += 5));
                gfx.DrawString((provider["postal_code"].ToString() + " " + provider["city"]).ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY += 5));
                gfx.DrawString(provider["state"].ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY += 5));
                gfx.DrawString(provider["phone1"].ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY += 5));
                gfx.DrawString(provider["email"].ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY += 5));
            }
            // Records the bottom of the left column before the right column is drawn.
            maxBottomSubHeader = baseY;

            // Draw tansaction date & invoice number and left column data.
            baseX = 130;
            baseY = 10;
            // The page number is right-aligned at 205 mm and reads "n/0" during the counting pass.
            gfx.DrawString(Translator.Translate("Page_N") + page + "/" + numPages, fontText, XBrushes.Black, mm(205), mm(baseY), format);

            baseY = 17;
            // The title uses "refund" when document_type is refund, and the translated
            // operation_type otherwise, in title case, followed by the code.
            gfx.DrawString(((Translator.Translate(operation.document_type == "refund" ? "refund" : operation.operation_type)).ToTitleCase()) + ": " + operation["code"], fontTextBold, XBrushes.Black, mm(baseX), mm(baseY));
            gfx.DrawString(Translator.Translate("Date") + ": " + operation.date?.ToString(Server.Config.dateFormat), fontTextBold, XBrushes.Black, mm(baseX), mm(baseY += 5));

            // Unlike on the receipt, any operation type with a delivery date shows it here.
            if (operation.delivery_date != null)
            {
                gfx.DrawString(Translator.Translate("delivery_date") + ": " + operation.delivery_date.Value.ToString(Server.Config.dateFormat), fontTextBold, XBrushes.Black, mm(baseX), mm(baseY += 5));
            }

            // The keep_prices line appears only when update_prices is present and true.
            if (operation["update_prices"] != null && (bool)operation["update_prices"])
            {
                gfx.DrawString(Translator.Translate("keep_prices") + ": " + ((!(bool)operation["update_prices"]) ? Translator.Translate("yes") : Translator.Translate("no")), fontTextBold, XBrushes.Black, mm(baseX), mm(baseY += 5));
            }

            baseY += 2;

            // Draw client data.
            if (operation is Sale)
            {
                Sale sale = (Sale)operation;
                // A full client block moves down 37 mm (7, then six 5 mm lines). Without a client
                // object, only client_id in parentheses is shown, and the block moves down 7 + 37
                // = 44 mm.
                if (sale.client != null)
                {
                    gfx.DrawString(Translator.Translate("client") + ": " + sale.client["id"].ToString(), fontTextBold, XBrushes.Black, mm(baseX), mm(baseY += 7));
                    gfx.DrawString(sale.client["name"].ToString(), fontTextBold, XBrushes.Black, mm(baseX), mm(baseY += 5));
                    gfx.DrawString(sale.client["fiscal_id"].ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY += 5));
                    gfx.DrawString(sale.client["address"].ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY += 5));
                    gfx.DrawString((sale.client["postal_code"].ToString() + " " + sale.client["city"]).ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY += 5));
                    gfx.DrawString(sale.client["state"].ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY += 5));
                    // The intracom line always takes 5 mm, even when the flag is false and the
                    // text is empty. The value must be a boxed bool, or the cast throws.
                    gfx.DrawString((bool)sale.client["intracom_client"] ? "(" + Translator.Translate("intracom_client") + ")" : "", fontText, XBrushes.Black, mm(baseX), mm(baseY += 5));
                }
                else
                {
                    gfx.DrawString(Translator.Translate("client") + ": (" + operation["client_id"].ToString() + ")", fontTextBold, XBrushes.Black, mm(baseX), mm(baseY += 7));
                    baseY += 37;
                }
            }
            else
            {
                // For purchases, the enterprise is the buyer in the right column. A 15 mm logo
                // sits 20 mm to the left of the text, with its top edge level with the name's
                // baseline.
                XImage logo = XImage.FromFile(Server.Config.Server.ImagesFolder + "logoDoc.png");
                gfx.DrawImage(logo, mm(baseX - 20), mm(baseY += 5), XUnit.FromMillimeter(15), XUnit.FromMillimeter(15));

                gfx.DrawString(enterprise["name"].ToString(), fontTextBold, XBrushes.Black, mm(baseX), mm(baseY));
                gfx.DrawString(enterprise["fiscal_id"].ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY += 5));
                gfx.DrawString(enterprise["address"].ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY += 5));
                gfx.DrawString((enterprise["postal_code"].ToString() + " " + enterprise["city"]).ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY += 5));
                gfx.DrawString(enterprise["province"].ToString(), fontText, XBrushes.Black, mm(baseX), mm(baseY += 5));
            }

            // Returns whichever of the two columns reaches lower, so the table never overlaps
            // either block.
            if (baseY > maxBottomSubHeader)
                maxBottomSubHeader = baseY;

            return maxBottomSubHeader;
        }


        /// <summary>
        /// Draw footer
        /// </summary>        

        private static void PrintInvoiceFooter(XGraphics gfx, int page, Operation invoice)
        {
            // Fills the invoice footer area starting at 230 mm: a 6 mm title row inside a 21 mm
            // box, a 55 mm box on the right for the total, then a 20 mm payments box, with an
            // optional comment below it.
            XStringFormat format = new XStringFormat();
            format.Alignment = XStringAlignment.Far;
            format.LineAlignment = XLineAlignment.BaseLine;

            DateTime transactionTimestamp = (DateTime)invoice["date"];

            int footerBaseY = 230;

            gfx.DrawRectangle(new XPen(XColors.Black, 0.5), mm(5), mm(footerBaseY), mm(200), mm(6));
            gfx.DrawRectangle(new XPen(XColors.Black, 0.5), mm(5), mm(footerBaseY), mm(200), mm(21));
            gfx.DrawRectangle(new XPen(XColors.Black, 0.5), mm(150), mm(footerBaseY), mm(55), mm(21));

            gfx.DrawString(Translator.Translate("Dte.Factura"), fontTextBold, XBrushes.Black, mm(7.5), mm(footerBaseY + 5));

            // The right edges of the tax columns come to 50, 65, 85, 100 and 115 mm. The two
            // retention columns end at 130 and 148 mm.
            int baseX0 = 50;
            int baseX1 = baseX0 + 15;
            int baseX2 = baseX1 + 20;
            int baseX3 = baseX2 + 15;
            int baseX4 = baseX3 + 15;
            int baseX5 = baseX4 + 15;
            int baseX6 = baseX5 + 18;

            int yBase = footerBaseY + 5;

            gfx.DrawString(Translator.Translate("basis"), fontTextBold, XBrushes.Black, mm(baseX0), mm(yBase), format);
            gfx.DrawString(Translator.Translate("tax") + "%", fontTextBold, XBrushes.Black, mm(baseX1), mm(yBase), format);
            gfx.DrawString(Translator.Translate("tax"), fontTextBold, XBrushes.Black, mm(baseX2), mm(yBase), format);
            gfx.DrawString(Translator.Translate("RE") + "%", fontTextBold, XBrushes.Black, mm(baseX3), mm(yBase), format);
            gfx.DrawString(Translator.Translate("RE"), fontTextBold, XBrushes.Black, mm(baseX4), mm(yBase), format);
            gfx.DrawString(Translator.Translate("total_invoice"), fontTextBold, XBrushes.Black, mm(165), mm(yBase));

            // Value rows start 6 mm below the title row.
            yBase += 6;

            // A global discount shows its percentage in the title row's left area, with the amount
            // 5 mm below it.
            if (invoice.discount100 != 0)
            {
                gfx.DrawString(invoice.discount100.ToString("0.#") + "%", fontText, XBrushes.Black, mm(15.5), mm(yBase));
                gfx.DrawString(invoice.totals.discount.ToString("0.00") + Server.Config.currency, fontText, XBrushes.Black, mm(17), mm(yBase + 5));
            }
            // Draws one row per tax rate, 4 mm apart, with amounts in the same columns as their
            // titles.
            foreach (SaleBasis _Basis in invoice.basis.Values)
            {
                gfx.DrawString(_Basis.basis.ToString("0.00") + Server.Config.currency, fontText, XBrushes.Black, mm(baseX0), mm(yBase), format);
                gfx.DrawString(_Basis.tax100.ToString("0.#"), fontText, XBrushes.Black, mm(baseX1), mm(yBase), format);
                gfx.DrawString(_Basis.tax.ToString("0.##") + Server.Config.currency, fontText, XBrushes.Black, mm(baseX2), mm(yBase), format);
                // The surcharge columns are filled only when the invoice's total surcharge is not
                // zero. Otherwise they are left blank under their titles.
                if (invoice.totals.surcharge != 0)
                {
                    gfx.DrawString(_Basis.surcharge100.ToString("0.#"), fontText, XBrushes.Black, mm(baseX3), mm(yBase), format);
                    gfx.DrawString(_Basis.surcharge.ToString("0.##") + Server.Config.currency, fontText, XBrushes.Black, mm(baseX4), mm(yBase), format);
                }
                yBase += 4;
            }

            // The retention title and its single value sit 5 and 10 mm below the footer top, but
            // only when some retention exists.
            if (invoice.totals.retention != 0)
            {
                gfx.DrawString(Translator.Translate("Rt") + "%", fontTextBold, XBrushes.Black, mm(baseX5), mm(footerBaseY + 5), format);
                gfx.DrawString(Translator.Translate("Rt"), fontTextBold, XBrushes.Black, mm(baseX6), mm(footerBaseY + 5), format);
                gfx.DrawString(invoice.retention100.ToString(), fontText, XBrushes.Black, mm(baseX5), mm(footerBaseY + 10), format);
                gfx.DrawString(invoice.totals.retention.ToString("0.00") + Server.Config.currency, fontText, XBrushes.Black, mm(baseX6), mm(footerBaseY + 10), format);
            }

            // The grand total is drawn in the headline font, right-aligned at 190 mm inside the
            // right-hand box.
            gfx.DrawString(invoice.totals.total.ToString("0.00") + " " + Server.Config.currency, fontHeader, XBrushes.Black, mm(190), mm(footerBaseY + 15), format);

            /// Payments
            footerBaseY += 23;
            // The payments box starts at 253 mm, 23 mm below the footer top.
            gfx.DrawRectangle(new XPen(XColors.Black, 0.5), mm(5), mm(footerBaseY), mm(200), mm(20));
            // PrintPayments returns the Y after its last line, and the comment is drawn there.
            footerBaseY = PrintPayments(gfx, invoice, footerBaseY);

            if (invoice["comment"] != null && invoice["comment"].ToString() != "")
            {
                gfx.DrawString(Translator.Translate("comment") + ":  " + invoice["comment"], fontTextBold, XBrushes.Black, mm(8), mm(footerBaseY));
            }
        }

        /// <summary>
        /// Draws one 5 mm line for each payment whose payed_amount is not zero. Positive amounts
        /// show as paid, with the payment type and date. Negative amounts show as refunded, with
        /// the absolute amount and the date. payed_amount must be a boxed decimal and date a
        /// DateTime. Non-null payments add 5 mm more after the list.
        /// </summary>
        private static int PrintPayments(XGraphics gfx, Operation invoice, int baseY)
        {
            if (invoice.payments != null)
            {
                foreach (DbItem pay in invoice.payments.items)
                {
                    if ((decimal)pay["payed_amount"] != 0)
                    {
                        DateTime date = (DateTime)pay["date"];
                        baseY += 5;
                        if ((decimal)pay["payed_amount"] > 0)
                        {
                            string amountAndType = ((decimal)pay["payed_amount"]).ToString("0.00") + " " + Server.Config.currency + " " + Translator.Translate(pay["type"].ToString()) + " - " + date.ToString(Server.Config.dateFormat);
                            gfx.DrawString(Translator.Translate("PAYED").ToTitleCase() + ": " + amountAndType, fontTextBold, XBrushes.Black, mm(8), mm(baseY));
                        } else
                        {
                            // The sign is flipped so refunds print as positive amounts: for
                            // example, -15 prints as 15.00.
                            string amountAndDate = ((- (decimal)pay["payed_amount"])).ToString("0.00") + " " + Server.Config.currency + "   " + date.ToString(Server.Config.dateFormat);
                            gfx.DrawString(Translator.Translate("refunded").ToTitleCase() + ": " + amountAndDate, fontTextBold, XBrushes.Black, mm(8), mm(baseY));
                        }
                    }
                }
                baseY += 5;
            }
            return baseY;
        }


        /// <summary>
        /// Draw a note line in the table
        /// </summary>
        private static int PrintNoteLine(XGraphics gfx, string note_id, int y)
        {
            // Draws the given note text in parentheses, 3 mm below y, at the table's left edge. It
            // returns y + 10, so the next article row sits clear of the caption.
            XStringFormat format = new XStringFormat();
            format.Alignment = XStringAlignment.Far;
            format.LineAlignment = XLineAlignment.BaseLine;

            gfx.DrawString("(" + Translator.Translate("note") + " " + note_id + ")", fontText, XBrushes.Black, mm(7), mm(y + 3));
            return y = y + 10;
        }

        /// <summary>
        /// Draw an article line in the table
        /// </summary>
        private static int PrintArticleLine(XGraphics gfx, string operation_type, DbItem article, int y, bool showDiscount)
        {
            // Draws an article as up to three lines: the main row, a second line for names longer
            // than 35 characters, and a small comment line. It returns y + 6, plus 4 when the name
            // wraps and 3 when there is a comment. For example, a wrapped name with a comment
            // gives y + 13.
            XStringFormat format = new XStringFormat();
            format.Alignment = XStringAlignment.Far;
            format.LineAlignment = XLineAlignment.BaseLine;

            // Each of the two name lines shows at most 35 characters.
            int maxItemNameLength = 35;
            int baseY = y;

            // The "name" entry must be a string, or the cast throws.
            String name = (string)article["name"];
            if (name.Length > maxItemNameLength)
            {
                name = name.Substring(0, maxItemNameLength);
            }

            // If drawing the main row throws, the error is logged and the rest of that row is
            // skipped. The wrapped name and comment lines are still drawn and y still advances, so
            // the page layout stays the same.
            try { 
                /// 1.0 - Article code
                gfx.DrawString(article["code"].ToString(), fontText, XBrushes.Black, mm(8), mm(y));

                /// 1.2 - Article description
                if (operation_type != "order" && article["order_code"] != null && article["order_code"].ToString() != "")
                {
                    gfx.DrawString(article["order_code"].ToString(), fontText, XBrushes.Black, mm(33), mm(baseY));    // order code
                    gfx.DrawString(name, fontText, XBrushes.Black, mm(53), mm(y));
                }
                else
                {
                    gfx.DrawString(name, fontText, XBrushes.Black, mm(43), mm(y));
                }

                /// 1.3 - Article count
                gfx.DrawString(((decimal)article["count"]).ToString("0.###"), fontText, XBrushes.Black, mm(140), mm(y), format);

                /// 1.4 - Article retail price
                gfx.DrawString(((decimal)article["price"]).ToString("0.00"), fontText, XBrushes.Black, mm(156), mm(y), format);

                /// 1.5 - Article tax rate
                gfx.DrawString(((DbItem)article["tax"])["tax100"].ToString(), fontText, XBrushes.Black, mm(171), mm(y), format);

                /// 1.6 - Article line discount
                if (showDiscount)
                {
                    gfx.DrawString(((decimal)article["discount100"]).ToString("0.00"), fontText, XBrushes.Black, mm(185), mm(y), format);
                }

                /// 1.7 - Article total line
                gfx.DrawString(((decimal)article["basis"]).ToString("0.00"), fontText, XBrushes.Black, mm(203), mm(y), format);
            }
            catch (Exception ex)
            {
                Server.Debug.WriteException("PrintArticleLine: exception", ex);
            }


            /// line 2
            name = (string)article["name"];
            if (name.Length > maxItemNameLength)
            {
                y += 4;
                // The second line continues from the 36th character. If more than 35 characters
                // remain, it keeps 34 and adds "…". For example, an 80-character name shows
                // characters 1–35, then characters 36–69 followed by "…".
                name = name.Substring(maxItemNameLength);
                if (name.Length > maxItemNameLength)
                {
                    name = name.Substring(0, maxItemNameLength - 1) + "…";
                }

                // The continuation starts at 42.5 mm, just left of the 43 mm description column.
                gfx.DrawString(name, fontText, XBrushes.Black, mm(42.5), mm(y));
            }

            /// line 3
            if (!DbItem.IsEmpty(article["comment"]))
            {
                // The comment goes 3 mm lower in the 7 pt font and is not shortened.
                y += 3;
                gfx.DrawString(article["comment"].ToString(), fontTextSmall, XBrushes.Black, mm(42.5), mm(y));
            }

            if (y < baseY)
                y = baseY;

            // Adds 6 mm between rows.
            return y = y + 6;
        }


        /// <summary>
        /// Draws a note in the same two passes as orders and invoices: the first counts pages and
        /// the second prints the correct total and saves.
        /// </summary>
        public static void GenerateNote(DocPaths paths, DbItem enterprise, Operation note)
        {
            // Pass 1 to calculate  total pages
            PdfDocument document = new PdfDocument();
            document.Info.Title = Translator.Translate("note") + "_" + note["code"];
            int totalPages = 0;
            GenerateNoteInternal(enterprise, note, document, ref totalPages);
            document.Close();

            // Pass 2 to write total pages and store PDF
            document = new PdfDocument();
            document.Info.Title = Translator.Translate("note") + "_" + note["code"];
            GenerateNoteInternal(enterprise, note, document, ref totalPages);
            document.Save(paths.serverPath);
        }

        /// <summary>
        /// Paginates exactly as GenerateOrderInternal does: header, order/note footer, article rows
        /// until 205 mm, and "(...)" when articles remain.
        /// </summary>
        private static void GenerateNoteInternal(DbItem enterprise, Operation note, PdfDocument document, ref int numPages)
        {
            long numArticles = note.articles.count;
            int y;
            int numPage = 0, articleNumber = 0;

            do
            {
                // Create an empty page
                PdfPage pageInfo = document.AddPage();

                // Get an XGraphics object for drawing
                XGraphics gfx = XGraphics.FromPdfPage(pageInfo);

                // Print the header
                y = PrintOperationHeader(gfx, note, enterprise, (numPage + 1), numPages);


                // Print the footer
                PrintOrderNoteFooter(gfx, note, (numPage + 1));


                y += 10;
                // Print article lines
                while (y < 205 && articleNumber < numArticles)
                {
                    y = PrintArticleLine(gfx, note.operation_type, note.articles.items[articleNumber], y, hasDiscount(note));
                    articleNumber++;
                }

                if (numArticles != articleNumber)
                    gfx.DrawString("(...)", fontText, XBrushes.Black, mm(7.5), mm(y));


                numPage++;
            }
            while (articleNumber < numArticles);

            numPages = numPage;
        }

        private static void PrintOrderNoteFooter(XGraphics gfx, Operation op, int page)
        {

            // These formats use Near line alignment, so Y is the top of the text rather than its
            // baseline. That is why footerBaseY + 2 keeps the text just inside the top edges of
            // the boxes.
            XStringFormat formatItalic = new XStringFormat();
            formatItalic.LineAlignment = XLineAlignment.Near;

            XStringFormat format = new XStringFormat();
            format.Alignment = XStringAlignment.Far;
            format.LineAlignment = XLineAlignment.Near;

            bool isSale = op is Sale;
            int footerBaseY = 230;

            // The client agreement box, from 5 to 85 mm, appears only for sales. The totals box,
            // from 88 to 205 mm, always appears.
            if (isSale)
                gfx.DrawRectangle(new XPen(XColors.Black, 1), mm(5), mm(footerBaseY), mm(80), mm(25));
            gfx.DrawRectangle(new XPen(XColors.Black, 1), mm(88), mm(footerBaseY), mm(117), mm(25));

            footerBaseY += 2;

            if (isSale)
                gfx.DrawString(Translator.Translate("client_agreement"), fontTextBold, XBrushes.Black, mm(10), mm(footerBaseY), formatItalic);

            // The discount percentage and amount appear only when a global discount is set,
            // right-aligned near 107 and 110 mm.
            if (op.discount100 != 0)
            {
                gfx.DrawString(Translator.Translate("discount"), fontTextSmall, XBrushes.Black, mm(107), mm(footerBaseY), format);
                gfx.DrawString(op.discount100.ToString() + "%", fontTextBold, XBrushes.Black, mm(107), mm(footerBaseY + 4), format);
                gfx.DrawString(op.totals.discount.ToString("0.00") + " " + Server.Config.currency, fontTextBold, XBrushes.Black, mm(110), mm(footerBaseY + 8), format);
            }

            // Each total is a small caption with a bold value 4 mm below it, right-aligned at 132,
            // 150 and 168 mm. Surcharge and retention share the 168 mm column, stacked 10 mm
            // apart.
            gfx.DrawString(Translator.Translate("basis"), fontTextSmall, XBrushes.Black, mm(132), mm(footerBaseY), format);
            gfx.DrawString(op.totals.basis.ToString("0.00") + " " + Server.Config.currency, fontTextBold, XBrushes.Black, mm(132), mm(footerBaseY + 4), format);

            gfx.DrawString(Translator.Translate("tax"), fontTextSmall, XBrushes.Black, mm(150), mm(footerBaseY), format);
            gfx.DrawString(op.totals.tax.ToString("0.00") + " " + Server.Config.currency, fontTextBold, XBrushes.Black, mm(150), mm(footerBaseY + 4), format);

            if (op.totals.surcharge != 0)
            {
                gfx.DrawString(Translator.Translate("surcharge"), fontTextSmall, XBrushes.Black, mm(168), mm(footerBaseY), format);
                gfx.DrawString(op.totals.surcharge.ToString("0.00") + " " + Server.Config.currency, fontTextBold, XBrushes.Black, mm(168), mm(footerBaseY + 4), format);
            }

            if (op.totals.retention != 0)
            {
                gfx.DrawString(Translator.Translate("retention"), fontTextSmall, XBrushes.Black, mm(168), mm(footerBaseY + 10), format);
                gfx.DrawString(op.totals.retention.ToString("0.00") + " " + Server.Config.currency, fontTextBold, XBrushes.Black, mm(168), mm(footerBaseY + 14), format);
            }
            // The note total caption and the headline-font total are right-aligned at 200 mm.
            gfx.DrawString(Translator.Translate("total_note"), fontTextBold, XBrushes.Black, mm(200), mm(footerBaseY), format);
            gfx.DrawString(op.totals.total.ToString("0.00") + " " + Server.Config.currency, fontHeader, XBrushes.Black, mm(200), mm(footerBaseY + 12), format);

            // Extra lines start 30 mm lower, below the 25 mm boxes.
            footerBaseY += 30;

            // The comment and the external reference each take a 5 mm line, and only when they are
            // not empty.
            if (!DbItem.IsEmpty(op["comment"]))
            {
                gfx.DrawString(Translator.Translate("comment") + ":      " + op["comment"], fontTextBold, XBrushes.Black, mm(8), mm(footerBaseY += 5));
            }

            if (!DbItem.IsEmpty(op["external_reference"]))
            {
                gfx.DrawString(Translator.Translate("external_reference") + ":      " + op["external_reference"], fontTextBold, XBrushes.Black, mm(8), mm(footerBaseY += 5));
            }

            // Payments follow the comment lines. The Y returned by PrintPayments is not used
            // further.
            PrintPayments(gfx, op, footerBaseY);
        }

        /// <summary>
        /// Converts millimetres to PDF points at 72 points per inch and 25.4 mm per inch: for
        /// example, mm(80) is about 226.77 points.
        /// </summary>
        protected static double mm(double milimeters)
        {
            return XUnit.FromMillimeter(milimeters).Point;
        }
    }
}

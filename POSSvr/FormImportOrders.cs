using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using POSLib;
using POSSvr;

namespace POSSvrInterface
{
    /// <summary>
    /// Brings the orders of the legacy POS into the server: each order number found in pedi.dbf
    /// (articles_ordered) that has no row in the server's orders table gets one, built from its
    /// lines, so the server lists it and serves it like its own orders.
    /// </summary>
    public class FormImportOrders : Form
    {
        private Label labelTotal;
        private ProgressBar progressBar;
        private Button buttonImport;
        private Button buttonClose;
        private bool cancel = false;
        private bool running = false;

        public FormImportOrders()
        {
            labelTotal = new Label { Text = Translator.Translate("Import orders"), Location = new Point(12, 12), Size = new Size(360, 20) };
            progressBar = new ProgressBar { Location = new Point(12, 38), Size = new Size(360, 23) };
            buttonImport = new Button { Text = Translator.Translate("Import"), Location = new Point(216, 72), Size = new Size(75, 25) };
            buttonClose = new Button { Text = Translator.Translate("Close"), Location = new Point(297, 72), Size = new Size(75, 25) };
            buttonImport.Click += new EventHandler(buttonImport_Click);
            buttonClose.Click += new EventHandler(buttonClose_Click);
            Controls.AddRange(new Control[] { labelTotal, progressBar, buttonImport, buttonClose });
            ClientSize = new Size(384, 109);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = Translator.Translate("POS Server");
        }

        /// <summary>
        /// While importing, Close only asks the loop to stop after the current order.
        /// </summary>
        private void buttonClose_Click(object sender, EventArgs e)
        {
            if (running) cancel = true;
            else Close();
        }

        private void buttonImport_Click(object sender, EventArgs e)
        {
            int imported = 0, failed = 0;
            buttonImport.Enabled = false;
            running = true;
            cancel = false;
            try
            {
                BaseDbData dbd = new BaseDbData(false);
                labelTotal.Text = "Searching...";
                Application.DoEvents();
                Dictionary<string, List<DbItem>> orders = GroupLinesByOrder(Server.db["articles_ordered"].Get(new SearchOptions { limit = -1, columns = "**" }));
                progressBar.Value = 0;
                progressBar.Maximum = orders.Count;
                foreach (KeyValuePair<string, List<DbItem>> order in orders)
                {
                    // Orders already in the server, its own or imported before, are left alone.
                    if (Server.db["orders"].GetId(order.Key, "id") == null)
                    {
                        try
                        {
                            Server.db["orders"].Insert(BuildOrder(order.Key, order.Value));
                            imported++;
                        }
                        catch (Exception ex)
                        {
                            Server.Debug.WriteException("FormImportOrders: order " + order.Key, ex);
                            failed++;
                        }
                    }
                    progressBar.Value++;
                    labelTotal.Text = progressBar.Value.ToString() + " of " + orders.Count.ToString();
                    // DoEvents lets the form paint and register Close while this runs on the UI
                    // thread.
                    Application.DoEvents();
                    if (cancel) break;
                }
                MessageBox.Show(Translator.Translate("Imported orders") + ": " + imported + (failed > 0 ? ", " + Translator.Translate("failed") + ": " + failed : ""), Translator.Translate("POS Server"), MessageBoxButtons.OK, failed > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception: " + ex.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            running = false;
            buttonImport.Enabled = true;
        }

        /// <summary>
        /// pedi.dbf holds one row per ordered article; rows with the same order_id form one order.
        /// Rows with no order number are skipped.
        /// </summary>
        internal static Dictionary<string, List<DbItem>> GroupLinesByOrder(DbItems lines)
        {
            Dictionary<string, List<DbItem>> orders = new Dictionary<string, List<DbItem>>();
            foreach (DbItem line in lines.items)
            {
                if (DbItem.IsEmpty(line["order_id"])) continue;
                string orderId = Convert.ToInt64(line["order_id"]).ToString();
                if (orderId == "0") continue;
                if (!orders.ContainsKey(orderId)) orders[orderId] = new List<DbItem>();
                orders[orderId].Add(line);
            }
            return orders;
        }

        /// <summary>
        /// The orders row as DBaseOrdersDB writes it for its own orders: id and number are the
        /// pedi order number, the client is the invoicing client, the dates join the DBF date and
        /// its HHmm time, and the total is the sum of the lines. An order with nothing served keeps
        /// articles_pending -1; otherwise it holds the lines still pending, counted as
        /// BaseSalesDB.GetArticlesPending counts them.
        /// </summary>
        internal static DbItem BuildOrder(string orderId, List<DbItem> lines)
        {
            DbItem first = lines[0];
            decimal total = 0;
            long pending = 0;
            bool anyServed = false;
            foreach (DbItem line in lines)
            {
                total += ToDecimal(line["total"], 0);
                decimal count = ToDecimal(line["count"], 0);
                // Without a served column, what was served is the ordered count less what the
                // line still leaves pending (cantadeja), as DBaseSalesDB keeps it.
                decimal served = DbItem.IsEmpty(line["served"]) ? count - ToDecimal(line["cantadeja"], count) : ToDecimal(line["served"], 0);
                if (served != 0) anyServed = true;
                if (served != count || served == 0) pending++;
            }
            DbItem order = new DbItem();
            order["id"] = orderId;
            order["number"] = orderId;
            order["code"] = DbItem.IsEmpty(first["order_code"]) ? orderId : first["order_code"].ToString().Trim();
            order["user_id"] = first["user_id"];
            order["client_id"] = DbItem.IsEmpty(first["invoicing_client_id"]) ? first["client_id"] : first["invoicing_client_id"];
            order["pos_id"] = DbItem.IsEmpty(first["pos_id"]) ? null : first["pos_id"].ToString().Trim();
            if (first["fecha"] is DateTime) order["date"] = DBaseUtils.FullfillDate((DateTime)first["fecha"], (first["hora"] ?? "").ToString().Trim());
            if (first["fech"] is DateTime) order["delivery_date"] = DBaseUtils.FullfillDate((DateTime)first["fech"], (first["horaentre"] ?? "").ToString().Trim());
            order["total"] = total;
            order["articles_pending"] = anyServed ? pending : -1;
            order["served"] = anyServed && pending == 0;
            order["document_type"] = "standard_doc";
            return order;
        }

        /// <summary>
        /// Null and DBNull fields read as the given value.
        /// </summary>
        private static decimal ToDecimal(object value, decimal ifEmpty)
        {
            return DbItem.IsEmpty(value) ? ifEmpty : Convert.ToDecimal(value);
        }
    }
}

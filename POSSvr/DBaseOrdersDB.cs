/*
 * Extends the base order store for a setup that keeps sales in two databases. Order numbers and
 * article keys come from max values read through dbData.db (orders) and dbData.db2 (pedi.DBF). The
 * overrides fill the order fields, the order number and each article line. SetInternal wraps the
 * base save, and on failure it rolls back both connections and deletes an order that was newly
 * created. Payments are mirrored into the cash table with tipo 1 and subtipo 1, and DeletePayment
 * removes the rows matching those values. GetDocumentInternal renders a PDF and stores its paths
 * on the order row.
 */
using System;
using System.Linq;
using POSSvr;
using POSLib;
using System.Dynamic;
using System.Data.Common;


namespace POSSvr
{
	class DBaseOrdersDB : BaseOrdersDB
	{

		public DBaseOrdersDB() : base() {
		}

		// venta desde el tpv
		protected override void SetAdditionalOrderFields(DbItem order, Sale sale)
		{
			order["user_id"] = sale.user_id;

			// The order is filed under the client's invoicing client rather than the client who
			// made the sale, and only that column is fetched.
			DbItem client = Server.db["clients"].GetId(sale.client_id, "invoicing_client_id", null);
			order["client_id"] = client["invoicing_client_id"];

			order["pos_id"] = sale.pos_id;
			
			order["delivery_date"] = sale.delivery_date;
			order["comment"] = sale.comment;

			// This needs sale.serie to be loaded, and SetInternal fills it from the client's
			// series when it is null.
			order["serie_id"] = sale.serie["id"];

			order["update_prices"] = sale["update_prices"];

			order["external_reference"] = sale["external_reference"];
			order["total"] = sale.totals.total;

			order["articles_pending"] = -1;
			order["document_type"] = sale.document_type;
			order["discount100"] = sale.discount100;
		}

		protected override DbItem SetInternal(ref object id, DbItem orderItem, DbItem options = null) {

			Server.Debug.WriteLine("DBaseOrdersDB: SetInternal: " + Environment.NewLine + orderItem.ToFormatedString());

            //Cargamos la serie de facturacion, si es venta alacliente
            DbItem result = new DbItem();
            Sale order = (Sale)orderItem;

			// With no series on the sale, the client's serie_id chooses one, and it is loaded with
			// all columns.
			if (order.serie == null) {
				object serie_id = order.client["serie_id"];
				order.serie = Server.db["series"].GetId(serie_id, "*", null);
			}

			// isEdit is read before the base call, because the base call may change id through the
			// ref parameter.
			bool isEdit = id != null;

			try
			{
				result = base.SetInternal(ref id, orderItem,options);
			}
			catch (Exception ex)
			{
				//Manejo de transacciones
				//no debemos de pasar transacionesde mas de una base en este caso desactivar dbDataa
				Server.Debug.WriteException("DBaseOrdersDB: Insert: exception", ex);

				try
				{
					// The null-conditional calls roll back only the connections that exist. Any
					// rollback failure is swallowed, so the original exception still reaches the
					// caller.
					dbData.db?.Rollback();
					dbData.db2?.Rollback();
				}
				catch { }

				// A new order is deleted so that a half-written insert does not remain, while an
				// edited order is left in place.
				if (!isEdit)
					this.DeleteId(id);
				// lanzamos la excepción original
				throw new Exception(ex.Message, ex);
			}
			
			Server.Debug.WriteLine("DBaseOrdersDB: SetInternal: exit.");
			return result;
		}

		/// <summary>
		/// The next number is the higher of max(nume) in pedi.DBF and max(number) for the series,
		/// plus one; e.g. 41 and 57 give 58. A max that cannot be parsed counts as 0.
		/// </summary>
		protected override decimal GetNumOrder(Sale sale)
		{
			//kioskos
			string query = "select max(nume) from pedi.DBF";
			DbCommand cmd = dbData.db2.Command(query);
			object numSales = cmd.ExecuteScalar();
			cmd.Dispose();
			// Both counters start at 1. A null max throws on ToString and DBNull gives an
			// unparsable empty string, and both cases are caught, so two empty tables yield 1.
			decimal count = 1;
			decimal count2 = 1;


			//documentos
			query = "select max(number) from orders where serie_id = " + Convert.ToInt64(sale.serie_id);
			cmd = dbData.db.Command(query);
			object numDocuments = cmd.ExecuteScalar();
			cmd.Dispose();

			try
			{
				count = decimal.Parse(numSales.ToString()) +1;
			}
			catch { }
			try
			{
				count2 = decimal.Parse(numDocuments.ToString()) +1;
			}
			catch { }

			return Math.Max(count,count2);
		}

		/// <summary>
		/// Returns max(clave) plus one, so a max of 12 gives 13. It returns 0 when the query fails,
		/// when the max is null or unparsable, or when the max is -1 or lower, because lastKey + 1
		/// must exceed 0.
		/// </summary>
		protected decimal GetNumArticleOrder()
		{
			int count = 0;
			string query = "select max(clave) from pedi.dbf";
			try
			{
				DbCommand cmd = dbData.db2.Command(query);
				object maxKey = cmd.ExecuteScalar();
				cmd.Dispose();

				decimal lastKey = -1;
				if (decimal.TryParse(maxKey.ToString(), out lastKey))
				{
					if (lastKey + 1 > count)
					{
						return lastKey + 1;
					}
				}
			}
			catch { }
			return count;
		}

		protected override void SetAdditionalArticleFields(DbItem order, Sale sale, DbItem article) {
			// clave es el código del pedido en item
			// numc es el código de la venta
			// numa es el código del artículo

			string deliveryTime, saleTime;
			// Times become HHmm strings, so 9:05 gives 0905. With a null date, two null strings
			// concatenate to an empty string.
			deliveryTime = sale.delivery_date?.Hour.ToString().PadLeft(2, '0') + sale.delivery_date?.Minute.ToString().PadLeft(2, '0');
			saleTime = sale.date?.Hour.ToString().PadLeft(2, '0') + sale.date?.Minute.ToString().PadLeft(2, '0');

			DbItem itemTax = TaxesCache.GetTax(article["tax_id"]);

			// The key is queried again from pedi.dbf for every article line.
			article["id"] = GetNumArticleOrder();
			article["order_id"] = order["id"];
			article["order_code"] = order["code"];
			// The cast requires update_prices to be a boxed bool, because a null or any other type
			// throws.
			article["update_order_price"] = (bool) sale["update_prices"];
			article["invoicing_client_id"] = sale.client["invoicing_client_id"];
			article["client_id"] = sale.client["id"];
			article["served"] = 0;
			article["cant"] = article["count"];
			article["cantadeja"] = article["count"];
			// A missing discount becomes 0, and a present value must be a boxed decimal or the
			// cast throws.
			article["discount100"] = article["discount100"] != null ? (decimal) article["discount100"] : 0.0M;
			article["tax100"] = itemTax["tax100"];
			article["arras"] = sale.payment["payed_amount"];
			article["horaentre"] = deliveryTime;
			article["fech"] = sale.delivery_date;
			// semana is the two-digit year followed by the ISO week of the delivery date, or empty
			// when there is no delivery date.
			article["semana"] = sale.delivery_date == null ? "": sale.delivery_date.Value.ToString("yy") + sale.delivery_date.Value.GetIso8601WeekOfYear();
			article["user_id"] = sale.user_id;
			article["pos_id"] = sale.pos_id;

			article["vencom"] = "V";
			article["hora"] = saleTime;
			article["fecha"] = sale.date;
			// With no sale date the year part is empty, but the week still comes from the current
			// time.
			article["semanaa"] = sale.date?.ToString("yy") + (sale.date ?? DateTime.Now).GetIso8601WeekOfYear();

			article["external_reference"] = sale["external_reference"];
		}

		/// <summary>
		/// After the base payment, a cash row carries the sale id, the payment amounts and the
		/// fixed tipo 1 and subtipo 1 that DeletePayment filters on.
		/// </summary>
		public override void InsertPayment(object order_id, object note_id, object invoice_id, Sale sale) { 
			base.InsertPayment(order_id, note_id, invoice_id, sale);

			DbItem cashData = new DbItem();
			cashData["tipo"] = 1;
			cashData["subtipo"] = 1;
			cashData["sale_id"] = sale.id;
			cashData["type"] = sale.payment["type"];
			cashData["given_amount"] = sale.payment["given_amount"];
			cashData["payed_amount"] = sale.payment["payed_amount"];
			cashData["user_id"] = sale.user_id;
			cashData["usu"] = sale.pos_id;
			cashData["fecha"] = sale.date;
			Server.db["cash"].Insert(cashData,new DbItem() {["insertAllFields"] = true });
		}

		protected override void DeletePayment(long order_id) {
			base.DeletePayment(order_id);
			// This matches rows by sale_id equal to order_id, plus the tipo and subtipo values
			// written by InsertPayment.
			Server.db["cash"].Delete(new SearchOptions(new DbItem() {
				["sale_id"] = order_id, ["tipo"] = 1, ["subtipo"] = 1
			}));
		}

		protected override DbItem GetDocumentInternal(DbItem item) {

			DbItem result = new DbItem();
			DocPaths docPath = null;

			// tpv
			Sale order = (Sale)item;
			// si es un ticket de venta no se almacena el fichero que se genera, solo está disponible cuando se ha generado
			if (order.document_type == "order_ticket" || order.document_type == "ticket_doc")
			{
				// Tickets use the pt prefix and every other document type uses p, both keyed by
				// the order code.
				docPath = GenerateDocPaths("pt", order.code, false);
				BasePdf.GenerateTicket(docPath, Server.enterprise, order);
			}
			else
			{
				docPath = GenerateDocPaths("p", order.code, false);
				BasePdf.GenerateOrder(docPath, Server.enterprise, order);
			}
			result["document_url"] = docPath.webPath;
			// Both the web path and the server path are written to the orders row, but only the
			// web path is returned.
			Server.db["orders"].UpdateId(order.id, new DbItem() { ["document_url"] = docPath.webPath, ["server_path"] = docPath.serverPath });

			return result;

		}
	}
}

/*
 * Derives a sale price from a cost price and a rate's margin settings, and stores one price per
 * article and rate pair in the prices table. ComputePrice only calculates; UpdatePrice writes
 * whatever price it is given, updating the pair's row or inserting it.
 */
using POSLib;
using System;

namespace POSSvr
{
    class BaseRatesDB : BaseDbModuleImpl
    {
        public decimal ComputePrice(decimal costPrice, DbItem rateData)
        {
            decimal price = 0;
            // ProfitMargin adds the margin on top of cost: cost 100 at margin 25 gives 100 × 1.25
            // = 125. SalesMargin makes the margin a share of the price: cost 100 at margin 20
            // gives 100 / 0.8 = 125, and a margin of 100 divides by zero. Any other type throws.
            switch ((string)rateData["margin_type"])
            {
                case "ProfitMargin":
                    price = costPrice * ((Convert.ToDecimal(rateData["margin"]) / 100) + 1);
                    return Math.Round(price, Server.Config.decimals.prices, MidpointRounding.AwayFromZero);
                case "SalesMargin":
                    price = costPrice / (1 - (Convert.ToDecimal(rateData["margin"]) / 100));
                    return Math.Round(price, Server.Config.decimals.prices, MidpointRounding.AwayFromZero);
                default:
                    throw new NotImplementedException();
            }
        }

        public virtual void UpdatePrice(object article_id, object rate_id, decimal price)
        {
            var prices = Server.db["prices"].Get(new SearchOptions
            {
                filters = new DbCondition[]{
                    new DbCondition{field="article_id",op="=",value= article_id},
                    new DbCondition{field="rate_id",op="=",value= rate_id}
                }
            }, null);
            // More than one row for the pair throws.
            if (prices.count == 1)
            {
                Server.db["prices"].UpdateId(prices.items[0]["id"], new DbItem
                {
                    ["article_id"] = article_id,
                    ["rate_id"] = rate_id,
                    ["price"] = price
                }, null);
            } else if (prices.count == 0)
            {
                Server.db["prices"].Insert(new DbItem
                {
                    ["article_id"] = article_id,
                    ["rate_id"] = rate_id,
                    ["price"] = price
                }, null);
            }
            else
            {
                throw new Exception("UpdatePrice: UpdatePrice: invalid number of recovered prices for article id: " + article_id + " rate id: " + rate_id + " -> "+ prices.count);
            }
        }
    }
}

/*
 * Collects the ids of every descendant of a family by walking parent_id links in the families
 * table, depth first, in visiting order.
 */
using System;
using System.Collections.Generic;
using POSLib;
using System.ServiceProcess;
using Nancy;
using Newtonsoft.Json;
using System.Data.Common;
using Microsoft.VisualBasic;

namespace POSSvr
{
    class BaseFamiliesDB
    {
        // Returns the subfamilies of the given family tree
        public static List<object> GetSubfamiliesId(object parentFamilyId)
        {
            List<object> ids = new List<object>();

            // Find subfamilies
            GetSubfamiliesIdRecursive(parentFamilyId, ref ids);

            return ids;
        }

        /// <summary>
        /// Each level fetches the families whose parent_id equals the given id. An id already
        /// collected is neither added nor descended into again, so a cycle in parent links ends.
        /// The starting id is not added unless a cycle leads back to it. Example: A has child B,
        /// and B has child C; starting at A gives [B, C].
        /// </summary>
        private static void GetSubfamiliesIdRecursive(object parentFamilyId, ref List<object> ids)
        {
            DbItem options = new DbItem() { ["parent_id"] = parentFamilyId };
            DbItems res = Server.db["families"].Get(new SearchOptions(options));
            foreach (DbItem item in res.items)
            {
                if (ids.IndexOf(item["id"]) == -1)
                {
                    ids.Add(item["id"]);
                    // Recursion happens right after each add, so the children of B come before B's
                    // later siblings.
                    GetSubfamiliesIdRecursive(item["id"], ref ids);
                }
            }
        }
    }
}

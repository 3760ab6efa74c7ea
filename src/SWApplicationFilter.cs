/*
 * Narrows a query rule to licensed software by adding, for each listed name fragment such as
 * "update", "runtime" or "hotfix", a NOT LIKE condition on the rule's FilterField.
 */
using VNDBUtils;


namespace VNExtConnector
{
    class SWApplicationFilter
    {
        public static void Apply_IncludeOnlyLicensedApplications(ExtSystemQueryRule queryRule)
        {
            string[] filterOut = new string[] {"update", "Microsoft Policy Platform", "runtime", "installer", "redistributable", "configuration manager client", 
                                            "hotfix", ".net", "Setup", "Adobe Refresh Manager", "Google Legacy Browser Support", "Microsoft Azure Information Protection", "quickstart",
                                            "audio driver", "language pack", "language resources", "office proof", "office server proof", "office web apps proof", "paquete de idioma"};

            SQLStatementBuilder sql = new SQLStatementBuilder();
            // The rule's current WHERE goes into the builder first, and the builder's WHERE is
            // written back at the end.
            sql.AndToAllWhere(queryRule.SQLQuery.Where);

            foreach (string notLike in filterOut)
            {
                sql.AddNotLikeCondition(queryRule.FilterField, notLike, true);
            }
            queryRule.SQLQuery.Where = sql.Where;
        }
    }
}

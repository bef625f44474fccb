/*
 * Produces the drop and create scripts for a table's key indexes while leaving the primary index,
 * or the first index when there is none, out of both lists. Each method first scans Indexes to
 * learn whether a clustered or a non-clustered primary index exists. It then walks the list again
 * and hands every other index to the generate helpers inherited from MSSQLTable. Both methods
 * apply identical skip rules, so an index left out of the drop list is also left out of the create
 * list and stays untouched.
 */
using System;
using System.Collections.Generic;
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.Enumerators;

namespace Quest.DataCompare.PLMSSQL
{
    public class AzureTable : MSSQLTable
    {

        public override List<string> ScriptDropPrimaryKeyIndexes()
        {
            List<string> result = new List<string>();
            // A clustered primary index sets only hasClusteredPK because of the else branch; a
            // non-clustered one sets hasPK.
            bool hasPK = false;
            bool hasClusteredPK = false;
            foreach (MSSQLIndex item in Indexes)
            {
                if (item.Type == MSSQLIndexType.Primary && item.IsClustered)
                {
                    hasClusteredPK = true;
                }
                else
                    if (item.Type == MSSQLIndexType.Primary)
                    {
                        hasPK = true;
                    }
            }
            bool first = false;
            for (int i = 0; i < Indexes.Count; i++)
            {
                MSSQLIndex item = (MSSQLIndex)Indexes[i];
                if (hasClusteredPK && item.IsClustered && item.Type == MSSQLIndexType.Primary)
                {
                    continue;
                }

                // When a non-clustered primary exists, every primary index is skipped, clustered
                // or not.
                if (hasPK && item.Type == MSSQLIndexType.Primary)
                {
                    continue;
                }
                
                // With no primary index at all, the first index in list order is skipped instead.
                // Example: Indexes [IX_A, IX_B] with neither primary gives a script for IX_B only,
                // while [IX_A, clustered PK] gives a script for IX_A only.
                if (!first && !hasPK && !hasClusteredPK)
                {
                    first = true;
                    continue;
                }
                generateScriptDropPrimaryKeyIndex(result, item);
            }

            return result;

        }

        public override List<string> ScriptCreatePrimaryKeyIndexes()
        {
            List<string> result = new List<string>();

            bool hasPK = false;
            bool hasClusteredPK = false;
            foreach (MSSQLIndex item in Indexes)
            {
                if (item.Type == MSSQLIndexType.Primary && item.IsClustered)
                {
                    hasClusteredPK = true;
                }
                else
                    if (item.Type == MSSQLIndexType.Primary)
                    {
                        hasPK = true;
                    }
            }
            // Same skip rules as the drop method, in the same order, so the two lists stay
            // consistent.
            bool first = false;
            for (int i = 0; i < Indexes.Count; i++)
            {
                MSSQLIndex item = (MSSQLIndex)Indexes[i];
                if (hasClusteredPK && item.IsClustered && item.Type == MSSQLIndexType.Primary)
                {
                    continue;
                }

                if (hasPK && item.Type == MSSQLIndexType.Primary)
                {
                    continue;
                }
                if (!first && !hasPK && !hasClusteredPK)
                {
                    first = true;
                    continue;
                }
                generateScriptCreatePrimaryKeyIndex(result, item);
            }

            return result;
        }

    }
}

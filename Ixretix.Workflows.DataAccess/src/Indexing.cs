/*
 * Creates or drops single-field indexes on a Process collection for a list of field names, all in
 * one direction per call. Both methods do nothing when the collection or the list is null.
 * DeleteIndex rebuilds each index name as the field plus _1 or _-1, which is MongoDB's default
 * name for a single-field ascending or descending index. It must therefore be called with the
 * direction used at creation.
 */
using MongoDB.Driver;
using Ixretix.Workflows.Objects;
using System.Collections.Generic;

namespace Ixretix.Workflows.DataAccess
{
    class Indexing
    {
        public static void CreateIndex(List<string> values, bool ascending, ref IMongoCollection<Process> collection)
        {
            if(collection != null & values != null)
            {
                for(int i = 0;i <values.Count; i++)
                {
                    if (ascending)
                    {
                        IndexKeysDefinition<Process> index = MongoDB.Driver.Builders<Process>.IndexKeys.Ascending(values[i]);
                        collection.Indexes.CreateOne(index);
                    }
                    else
                    {
                        IndexKeysDefinition<Process> index = MongoDB.Driver.Builders<Process>.IndexKeys.Descending(values[i]);
                        collection.Indexes.CreateOne(index);
                    }
                }
            }
        }

        public static void DeleteIndex(List<string> values, bool ascending, ref IMongoCollection<Process> collection)
        {
            if(collection != null & values != null)
            {
                for(int i = 0; i < values.Count; i++)
                {
                    string field = values[i];
                    if (ascending)
                    {
                        field += "_1";
                    }
                    else
                    {
                        field += "_-1";
                    }

                    // For example, field Status with ascending true drops the index named
                    // Status_1.
                    collection.Indexes.DropOne(field);
                }
            }
        }
    }
}

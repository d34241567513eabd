/*
 * Stores, lists and deletes envelope tracking rows in ssDocuSignTracking, each row tying a token
 * and envelope ID to a database, archive and document number. Every method opens its own
 * connection from DbConnectionString and releases it through using blocks. As a result, calls can
 * come in any order, and nothing but the connection string is shared between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ixretix.Objects;
using System.Data.SqlClient;
using System.Data;
using Ixretix.Objects.Docusign;

namespace Ixretix.DataAccess
{
    public class DADocuSign
    {
        public string DbConnectionString { get; set; }

        public DADocuSign(string DbConnectionString)
        {
            this.DbConnectionString = DbConnectionString;
        }

        public void InsertEnvelope(Envelope DSDocument)
        {
            using (SqlConnection conn = new SqlConnection(DbConnectionString))
            {                
                // The insert names no columns, so the five values land by position and must follow
                // the table's column order; GetEnvelopes reads the same five values back from
                // ordinals 1 to 5.
                String sql = "insert into ssDocuSignTracking values (@token, @envelope, @db, @archive, @doc)";

                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    
                    cmd.Parameters.AddWithValue("@token", DSDocument.Token);
                    cmd.Parameters.AddWithValue("@envelope", DSDocument.EnvelopeID);
                    cmd.Parameters.AddWithValue("@db", DSDocument.DatabaseID);
                    cmd.Parameters.AddWithValue("@archive", DSDocument.ArchiveID);
                    cmd.Parameters.AddWithValue("@doc", DSDocument.DocumentID);

                    conn.Open();
                    cmd.ExecuteNonQuery();

                }
            }
        }

        public List<Envelope> GetEnvelopes()
        {
            List<Envelope> retVal = new List<Envelope>();
            Envelope tEnvelope;

            using (SqlConnection conn = new SqlConnection(DbConnectionString))
            {
                String sql = "select * from ssDocusignTracking";

                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {                   
                    conn.Open();
                    SqlDataReader reader = cmd.ExecuteReader();                    

                    // Every row in the table is returned with no filter, and an empty table gives
                    // an empty list, not null. Reads are by ordinal and skip ordinal 0, and the
                    // typed getters throw on a NULL in any of the five columns.
                    while (reader.Read())
                    {
                        tEnvelope = new Envelope();
                        tEnvelope.Token = reader.GetString(1);
                        tEnvelope.EnvelopeID = reader.GetString(2);
                        tEnvelope.DatabaseID = reader.GetInt32(3);
                        tEnvelope.ArchiveID = reader.GetInt32(4);
                        tEnvelope.DocumentID = reader.GetInt32(5);
                        retVal.Add(tEnvelope);
                    }
                }
            }
            return retVal;
        }

        public void RemoveEnvelope(Envelope DSDocument)
        {
            using (SqlConnection conn = new SqlConnection(DbConnectionString))
            {
                // Both the token and the envelope ID must match, so every duplicate row for that
                // pair is removed; no match deletes nothing and raises no error.
                String sql = "delete from ssDocusignTracking where Token = @token and EnvelopeID = @envelope";

                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@envelope", DSDocument.EnvelopeID);
                    cmd.Parameters.AddWithValue("@token", DSDocument.Token);                 

                    conn.Open();
                    cmd.ExecuteNonQuery();

                }
            }
        }
    }
}

/*
 * Connects the PostgreSQL provider to Entity Framework's provider services. Entity Framework first
 * asks for a manifest token from a connection, then for the manifest built from that token, and
 * then passes each command tree with that manifest to CreateDbCommandDefinition. That method
 * checks the manifest type, has a new PgSqlTreeTranslator build the command, and wraps the command
 * in a command definition.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using JallaRel.Common.Entity;

namespace JallaRel.PostgreSql.Entity
{
    internal sealed class PgSqlEntityProviderServices : DbProviderServices
    {
        /// <summary>
        /// Shared instance; the class keeps no instance state, so one object serves every caller.
        /// </summary>
        public static readonly PgSqlEntityProviderServices Instance = new PgSqlEntityProviderServices();

        #region Private methods

        /// <summary>
        /// Passes a null connection, so CreateCommand builds a new, unattached PgSqlCommand instead
        /// of asking a connection for one.
        /// </summary>
        private DbCommand GetEntityCommand(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            PgSqlTreeTranslator creator = new PgSqlTreeTranslator();
            return creator.CreateCommand(commandTree, null, providerManifest);
        }

        #endregion

        #region DbProviderServices overridden methods
        /// <summary>
        /// Create a DbCommandDefinition object reflecting the specified DbCommandTree.
        /// </summary>
        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            if (providerManifest == null)
                throw new ArgumentNullException("DbProviderManifest");
            // Any manifest other than PgSqlProviderManifest is rejected before translation starts.
            if (!(providerManifest is PgSqlProviderManifest))
                throw new ArgumentException(string.Format("DbProviderManifest argument: Waiting for PgSqlProviderManifest, but {0} found", providerManifest.GetType().FullName));

            DbCommand entityCommand = GetEntityCommand(providerManifest, commandTree);
            return CreateCommandDefinition(entityCommand);
        }

        /// <summary>
        /// Gives the parameter the key as its name, and lets DbTypeMapper set its type from the
        /// TypeUsage.
        /// </summary>
        private PgSqlParameter GetParameter(KeyValuePair<string, TypeUsage> queryParameter)
        {
            PgSqlParameter sqlQueryParameter = new PgSqlParameter();
            sqlQueryParameter.ParameterName = queryParameter.Key;
            DbTypeMapper.ConfigureParameter(sqlQueryParameter, queryParameter.Value);

            return sqlQueryParameter;
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException("connection");
            if (!(connection is PgSqlConnection))
                throw new ArgumentException("Mapping_Provider_WrongConnectionType(typeof(PgSqlConnection))");
            // Every PgSqlConnection gets the same constant token; no server version is read.
            return "PostgreSql";
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            // A null or empty token is rejected here, so PgSqlProviderManifest always receives a
            // non-empty token.
            if (manifestToken == null || manifestToken == "")
                throw new ArgumentException("UnableToDetermineStoreVersion");

            return new PgSqlProviderManifest(manifestToken);
        }

        #endregion
    }
}

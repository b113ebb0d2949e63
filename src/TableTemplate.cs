using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace PokerGameServer
{
    /// <summary>
    /// A TableTemplate is a ServerObject, it's a full definition of a sng tournament or ring table game definition.
    /// Instances ServerObject are then created from the definition.
    /// </summary>
    public class TableTemplate : TableTemplateBase
    {
        public const int NbPlayerToCreateNewInstance = 5;

        readonly ConcurrentDictionary<long, Tournament> _instancesTournament = new ConcurrentDictionary<long, Tournament>();
        readonly ConcurrentDictionary<int, Table> _instancesTable = new ConcurrentDictionary<int, Table>();

        /// <summary>
        /// Instances of tournaments or tables built by this table template
        /// </summary>
        public IEnumerable<Tournament> InstancesTournament
        {
            get { return _instancesTournament.Values; }
        }

        /// <summary>
        /// In this implementation, instance ServerObject keep a reference to the template that created the instance object.
        /// </summary>
        public IEnumerable<Table> InstancesTable
        {
            get { return _instancesTable.Values; }
        }

        /// <summary>
        /// When a member tries to register a template instance, create a new instance if all have enough players.
        /// </summary>
        public void AddNewInstanceIfNeeded()
        {
            // Prevent recurve call from constructor when the template has been deleted and discarded
            if (Deleted)
                return;
            lock (this)
            {
                switch (Type)
                {
                    case TableType.SitnGo:
                        if (_instancesTournament.Values.Count(t => t.Summary.Status == TournamentStatus.Registering) == 0)
                        {
                            int instanceNumber = 1;
                            if (_instancesTournament.Values.Count > 0)
                                instanceNumber = _instancesTournament.Values.Max(t => t.Summary.InstanceNumber) + 1;
                            AddTournamentInstance(instanceNumber);
                        }
                        break;

                    case TableType.Scheduled:
                        // A scheduled tournament has a single instance
                        if (_instancesTournament.Count == 0)
                            AddTournamentInstance(1);
                        break;

                    case TableType.Multi:
                        // Create a new instance if all instances are started
                        if (_instancesTable.Values.Count(t => t.SummaryRing.PlayerCount < Math.Min(NbPlayerToCreateNewInstance, t.SummaryRing.MaxPlayers)) == 0)
                        {
                            int instanceNumber = 1;
                            if (_instancesTable.Values.Count > 0)
                                instanceNumber = _instancesTable.Values.Max(t => t.Instance) + 1;
                            AddTableInstance(instanceNumber);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Add instance at same time to multi-tables dictionary and global tables dictionary
        /// </summary>
        void AddTableInstance(int instanceNumber)
        {
            Table table = new Table(this, instanceNumber);
            _instancesTable.TryAdd(table.Id, table);
            PokerEngine.Current.Tables.TryAdd(table.Id, table);
        }

        public void AddTableFromRecovery(Table table)
        {
            // The password is not saved with the table state.
            table.SummaryRing.Password = Password;
            _instancesTable.TryAdd(table.Id, table);
        }

        void AddTournamentInstance(int instance, int id = 0)
        {
            var tournament = new Tournament(this, instance, id);
            {
                // First instance keep the same name as the template.
                if (instance > 1 && Type == TableType.SitnGo)
                    tournament.Summary.Name += " #" + instance;
            }
            AddTournamentFromRecovery(tournament);
        }

        public void AddTournamentFromRecovery(Tournament tournament)
        {
            _instancesTournament.TryAdd(tournament.Id, tournament);
            PokerEngine.Current.Tournaments.TryAdd(tournament.Id, tournament);
            // It's scheduled, the tournament must starts
            if (Type == TableType.Scheduled)
                tournament.SetStartDateTime(CalculateNextDateRunUtc());
        }

        internal void RemoveInstance(Tournament tournament)
        {
            Tournament t;
            _instancesTournament.TryRemove(tournament.Id, out t);
        }

        /// <summary>
        /// Called when a member left a table, remove the instance if more than one empty is available.
        /// </summary>
        public void RemoveInstanceIfNeeded()
        {
            lock (this)
            {
                // Get all instances without players
                IEnumerable<Table> tablesEmpty = _instancesTable.Values.Where(t => t.SummaryRing.PlayerCount == 0);
                if (tablesEmpty.Count() > 1)
                {
                    // Get the instance with the higher number
                    // Avoid removing instance #1
                    Table emptyLast = tablesEmpty.Single(t => t.Instance == tablesEmpty.Max(t2 => t2.Instance));
                    Table tableRemoved;
                    PokerEngine.Current.Tables.TryRemove(emptyLast.Id, out tableRemoved);
                    _instancesTable.TryRemove(emptyLast.Id, out tableRemoved);
                }
            }
        }

        public override string ToString()
        {
            return string.Format("Template #{0} {1}", IdTemplate, Name);
        }
    }
}

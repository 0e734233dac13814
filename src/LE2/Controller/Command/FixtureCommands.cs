/*
 * Undoable fixture commands built on FixtureRegistrar. Each execute returns false when there is
 * nothing to change, so CommandKeeper keeps nothing. Otherwise it applies the change and stores
 * what undo and redo need: either the fixture objects themselves, which are unpatched and patched
 * again, or old and new property values. SetFixturesPropertyCommand carries the shared pattern.
 * Subclasses supply get, set, computeNewValue and, when needed, order, and the base class reads
 * old values, computes new ones and applies them all or rolls back those already set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LE.Model;
using LE.Model.Fixtures;

namespace LE2.Controller.Command
{
    /// <summary>Patches nb fixtures of a template; undo unpatches them.</summary>
    public class NewFixtureCommand : Command
    {
        private readonly FixtureRegistrar m_registrar;
        private readonly FixtureTemplateDescriptor m_template;
        private readonly NewFixtureConfiguration m_configuration;
        private readonly int m_nbFixtures;
        /// <summary>
        /// Filled by execute; redo hands these same objects back to the list overload of
        /// newFixtures rather than building fresh ones from the template.
        /// </summary>
        private List<Fixture> m_fixtures;

        public NewFixtureCommand(FixtureRegistrar registrar, FixtureTemplateDescriptor template, NewFixtureConfiguration configuration, int nbFixtures)
        {
            m_registrar = registrar;
            m_template = template;
            m_configuration = configuration;
            m_nbFixtures = nbFixtures;
        }

        /// <summary>True when at least one fixture was patched.</summary>
        public bool Succeeded
        {
            // False before execute and when newFixtures gives null or an empty list, in which case
            // execute returns false and the command is not kept.
            get { return m_fixtures != null && m_fixtures.Count > 0; }
        }

        public bool execute()
        {
            m_fixtures = m_registrar.newFixtures(m_template, m_configuration, m_nbFixtures, new WorkProgress());
            return Succeeded;
        }

        public void undo()
        {
            m_registrar.deleteFixtures(m_fixtures);
        }

        public void redo()
        {
            m_registrar.newFixtures(m_fixtures);
        }

        public string Name
        {
            get { return "New fixtures"; }
        }
    }

    /// <summary>
    /// Unpatches fixtures; undo patches them again, then runs the undo of DeleteReceptorsCommands (the commands that
    /// removed the receptors driving them, which the grids add).
    /// </summary>
    public class DeleteFixturesCommand : Command
    {
        private readonly FixtureRegistrar m_registrar;
        private readonly List<Fixture> m_fixtures;

        public DeleteFixturesCommand(FixtureRegistrar registrar, List<Fixture> fixtures)
        {
            m_registrar = registrar;
            // A copy, so changes to the caller's list after construction don't alter what is
            // deleted or restored.
            m_fixtures = fixtures.ToList();
            Notify = true;
            DeleteReceptorsCommands = new List<Command>();
        }

        /// <summary>Tell the user how many fixtures were deleted.</summary>
        public bool Notify { get; set; }

        /// <summary>
        /// Filled after construction; undo runs their undo only after the fixtures are patched
        /// again, in list order.
        /// </summary>
        public List<Command> DeleteReceptorsCommands { get; private set; }

        public bool execute()
        {
            // An empty selection changes nothing: no deletion, no notice, nothing kept.
            if (m_fixtures.Count == 0) return false;
            redo();
            // Only execute notifies, so redo deletes silently.
            if (Notify) m_registrar.Console.EventHandler.onInfo(string.Format("{0} fixture(s) deleted", m_fixtures.Count), "");
            return true;
        }

        public void undo()
        {
            m_registrar.newFixtures(m_fixtures);
            DeleteReceptorsCommands.ForEach(c => c.undo());
        }

        public void redo()
        {
            m_registrar.deleteFixtures(m_fixtures);
        }

        public string Name
        {
            get { return "Delete fixtures"; }
        }
    }

    /// <summary>Base of the commands that change one property of several fixtures, all or none.</summary>
    public abstract class SetFixturesPropertyCommand<T> : Command
    {
        private readonly List<Fixture> m_fixtures;
        private List<T> m_oldValues, m_newValues;

        protected SetFixturesPropertyCommand(IEnumerable<Fixture> fixtures)
        {
            m_fixtures = fixtures.ToList();
        }

        protected abstract T get(Fixture fixture);
        protected abstract void set(Fixture fixture, T value);
        protected abstract T computeNewValue(Fixture fixture);

        /// <summary>Order in which the fixtures are changed (to avoid transient conflicts).</summary>
        protected virtual IEnumerable<int> order(List<Fixture> fixtures, List<T> values)
        {
            return Enumerable.Range(0, fixtures.Count);
        }

        public bool execute()
        {
            // Old values are read before any new value is computed or set. The check uses default
            // equality, so a Tuple compares by universe and address and a string by content.
            m_oldValues = m_fixtures.Select(get).ToList();
            m_newValues = m_fixtures.Select(computeNewValue).ToList();
            if (m_oldValues.SequenceEqual(m_newValues)) return false;
            apply(m_newValues);
            return true;
        }

        public void undo()
        {
            apply(m_oldValues);
        }

        public void redo()
        {
            apply(m_newValues);
        }

        private void apply(List<T> values)
        {
            List<int> done = new List<int>();
            try
            {
                // ToList fixes the whole order before the first set changes any fixture, because
                // order may sort by the very values being changed.
                foreach (int i in order(m_fixtures, values).ToList())
                {
                    set(m_fixtures[i], values[i]);
                    done.Add(i);
                }
            }
            catch (Exception)
            {
                // Reference comparison tells which list is being applied; the other one holds each
                // fixture's value before this call. Example: fixtures 0 and 1 are set and fixture
                // 2 throws, so 1 then 0 are set back and the exception goes on, leaving no fixture
                // half changed.
                List<T> previous = values == m_newValues ? m_oldValues : m_newValues;
                for (int k = done.Count - 1; k >= 0; k--) set(m_fixtures[done[k]], previous[done[k]]);
                throw;
            }
        }

        public abstract string Name { get; }
    }

    public class SetFixtureIdCommand : SetFixturesPropertyCommand<string>
    {
        private readonly string m_id;

        public SetFixtureIdCommand(Fixture fixture, string id) : base(new[] { fixture })
        {
            m_id = id;
        }

        protected override string get(Fixture fixture) { return fixture.Id; }
        protected override void set(Fixture fixture, string value) { fixture.Id = value; }
        /// <summary>
        /// Trimmed and upper-cased, so " ab1 " becomes "AB1"; when the fixture already has that id,
        /// execute returns false.
        /// </summary>
        protected override string computeNewValue(Fixture fixture) { return m_id.Trim().ToUpper(); }
        public override string Name { get { return "Change fixture id"; } }
    }

    public class SetFixturePositionCommand : SetFixturesPropertyCommand<int>
    {
        private readonly int m_shift;

        public SetFixturePositionCommand(List<Fixture> fixtures, int shift) : base(fixtures)
        {
            m_shift = shift;
        }

        protected override int get(Fixture fixture) { return fixture.Position; }
        protected override void set(Fixture fixture, int value) { fixture.Position = value; }
        /// <summary>
        /// The shift is added to the position read at execute time. The stored result is absolute,
        /// so redo sets the same positions.
        /// </summary>
        protected override int computeNewValue(Fixture fixture) { return fixture.Position + m_shift; }
        public override string Name { get { return "Change fixture position"; } }
    }

    public class SetFixtureGroupCommand : SetFixturesPropertyCommand<string>
    {
        private readonly string m_group;

        public SetFixtureGroupCommand(List<Fixture> fixtures, string group) : base(fixtures)
        {
            m_group = group;
        }

        protected override string get(Fixture fixture) { return fixture.Group; }
        protected override void set(Fixture fixture, string value) { fixture.Group = value; }
        protected override string computeNewValue(Fixture fixture) { return m_group; }
        public override string Name { get { return "Change fixture group"; } }
    }

    /// <summary>Moves fixtures by shift DMX addresses (the furthest first when moving up, so they don't collide with each other).</summary>
    public class SetFixtureDMXAddressCommand : SetFixturesPropertyCommand<int>
    {
        private readonly int m_shift;

        public SetFixtureDMXAddressCommand(List<Fixture> fixtures, int shift) : base(fixtures)
        {
            m_shift = shift;
        }

        protected override int get(Fixture fixture) { return fixture.DMXAddress; }
        protected override void set(Fixture fixture, int value) { fixture.DMXAddress = value; }
        /// <summary>
        /// As with positions, the new address is computed once and stored, so redo does not shift
        /// again.
        /// </summary>
        protected override int computeNewValue(Fixture fixture) { return fixture.DMXAddress + m_shift; }

        protected override IEnumerable<int> order(List<Fixture> fixtures, List<int> values)
        {
            var indexes = Enumerable.Range(0, fixtures.Count).OrderBy(i => fixtures[i].DMXAddress);
            // The direction is taken from list entry 0: when its target is above its current
            // address, fixtures are set from the highest address down. Example: 10-channel
            // fixtures at 1 and 11 shifted by 10, so 11 goes to 21 before 1 goes to 11. On undo
            // the targets are lower, so 11 goes back to 1 before 21 goes to 11.
            return values[0] > fixtures[0].DMXAddress ? indexes.Reverse() : indexes;
        }

        public override string Name { get { return "Change DMX address"; } }
    }

    /// <summary>Moves fixtures to a part of a DMX universe, each at the same address within its part.</summary>
    public class SetFixtureDMXUniverseCommand : SetFixturesPropertyCommand<Tuple<DMXUniverse, int>>
    {
        private readonly DMXUniverse m_universe;
        private readonly int m_addressOffset;

        public SetFixtureDMXUniverseCommand(List<Fixture> fixtures, DMXUniverse universe, int addressOffset) : base(fixtures)
        {
            m_universe = universe;
            m_addressOffset = addressOffset;
        }

        protected override Tuple<DMXUniverse, int> get(Fixture fixture) { return Tuple.Create(fixture.DMXUniverse, fixture.DMXAddress); }
        /// <summary>
        /// Universe and address are set in one call.
        /// </summary>
        protected override void set(Fixture fixture, Tuple<DMXUniverse, int> value) { fixture.setUniverseAndAddress(value.Item1, value.Item2); }

        protected override Tuple<DMXUniverse, int> computeNewValue(Fixture fixture)
        {
            // The address within its current part is kept: with address 300, a part offset of 256
            // and a target offset of 0, the result is 44 in m_universe.
            return Tuple.Create(m_universe, fixture.DMXAddress - fixture.computeDMXUniverseLogicialPart().addressOffset + m_addressOffset);
        }

        public override string Name { get { return "Change DMX universe"; } }
    }

    /// <summary>
    /// Changes the mode of fixtures: each is unpatched and patched again in the new mode with its id, universe, address,
    /// position and group (all or none). The master grids' receptors on these fixtures are relinked by id to the new
    /// fixtures' attributes, and to the old ones on undo.
    /// </summary>
    public class ChangeFixturesModeCommand : Command
    {
        private readonly FixtureRegistrar m_registrar;
        private readonly List<Fixture> m_fixtures;
        private readonly string m_modeId;
        /// <summary>
        /// Replacements, in the same order as m_fixtures; undo and redo swap which list is patched.
        /// </summary>
        private List<Fixture> m_newFixtures = new List<Fixture>();

        public ChangeFixturesModeCommand(FixtureRegistrar registrar, List<Fixture> fixtures, string modeId)
        {
            m_registrar = registrar;
            // Fixtures already in the target mode are left out; if that leaves none, execute
            // returns false.
            m_fixtures = fixtures.Where(f => f.Mode.Id != modeId).ToList();
            m_modeId = modeId;
        }

        public bool execute()
        {
            if (m_fixtures.Count == 0) return false;
            // The old fixtures are unpatched first, since each new one asks for the same id,
            // universe and address, with useNextAvailableAddress off.
            m_registrar.deleteFixtures(m_fixtures);
            try
            {
                foreach (Fixture fixture in m_fixtures)
                {
                    NewFixtureConfiguration configuration = new NewFixtureConfiguration
                    {
                        id = fixture.Id, group = fixture.Group, position = fixture.Position, modeId = m_modeId,
                        dmxUniverseId = fixture.DMXUniverse.Id, dmxAddress = fixture.DMXAddress, useNextAvailableAddress = false
                    };
                    // One fixture per call, so the first element is the replacement for this old
                    // fixture.
                    Fixture newFixture = m_registrar.newFixtures(fixture.FixtureTemplateDescriptor, configuration, 1, new WorkProgress())[0];
                    // The pan and tilt settings of the old mode are copied onto the new mode.
                    newFixture.Mode.copyPanTilt(fixture.Mode);
                    m_newFixtures.Add(newFixture);
                }
            }
            catch (Exception)
            {
                // Undo unpatches the replacements built so far, patches every old fixture back and
                // relinks receptors; the exception then goes on.
                undo();
                throw;
            }
            relinkReceptors();
            return true;
        }

        public void undo()
        {
            m_registrar.deleteFixtures(m_newFixtures);
            m_registrar.newFixtures(m_fixtures);
            relinkReceptors();
        }

        public void redo()
        {
            m_registrar.deleteFixtures(m_fixtures);
            m_registrar.newFixtures(m_newFixtures);
            relinkReceptors();
        }

        private void relinkReceptors()
        {
            // Both old and new fixtures are included, so receptors in the master grids are matched
            // whichever set they point at now. Only master grids' receptors are passed to relink.
            HashSet<Fixture> fixtures = new HashSet<Fixture>(m_fixtures.Concat(m_newFixtures));
            LE2.Model.Grid.GridManager manager = m_registrar.Console.GridManager;
            ActivableItemReceptors.relink(manager.MasterGrids.SelectMany(g => g.Receptors).Where(r => fixtures.Contains(r.Attribute.Fixture)).ToList(), manager);
        }

        public string Name
        {
            get { return "Change fixture mode"; }
        }
    }
}

/*
 * Respaces a set of fixtures' DMX addresses so they sit a fixed gap apart, starting from the
 * lowest address, as an undoable command. The fixtures are sorted by address once, at
 * construction. execute tries a forward pass through reGap; if assigning an address throws, that
 * pass is rolled back and the same targets are tried in reverse order before a ValidationException
 * is raised. Each pass records the fixtures it touched with their old and new addresses, which
 * undo and redo replay.
 */
using System;
using System.Collections.Generic;
using LE.Model.Fixtures;
using System.Linq;

namespace LE2.Controller.Command
{
    public class ReGapDMXAddressCommand : Command
    {

        private int m_problematicAddress;
        private Fixture m_problematicFixture;

        private List<Fixture> m_fixtures;
        private List<Fixture> m_executedFixtures;
        private int m_gap;
        private List<int> m_initialAddresses;
        private List<int> m_newAddresses;

        public ReGapDMXAddressCommand(List<Fixture> fixtures, int gap)
        {
            m_gap = gap;
            // Sorted ascending, so index 0 holds the lowest address, which becomes the anchor for
            // every target.
            m_fixtures = new List<Fixture>(fixtures.OrderBy(fixture=>{ return fixture.DMXAddress; }));
        }

        public bool execute()
        {
            if (m_gap == 0)
                return false;
            if (m_fixtures.Count < 2)
                return false;


            // The backward pass reuses the same targets but assigns them from the last fixture
            // down; an order that threw going forward may not throw in reverse.
            if(!reGap(0, m_fixtures.Count, 1))
                if(!reGap(m_fixtures.Count - 1, -1, -1))
                    throw new LE.Model.ValidationException("Unable to move fixture " + m_problematicFixture.Id + " to address "+(m_problematicAddress+1)+". Move fixtures around to make some space.", "");

            return true;
        }

        private bool reGap(int firstIndex, int lastIndex, int inc)
        {
            m_initialAddresses = new List<int>();
            m_newAddresses = new List<int>();
            m_executedFixtures = new List<Fixture>();
            try
            {
                int firstAddr = m_fixtures[0].DMXAddress;
                for (int fixtureIndex = firstIndex; fixtureIndex != lastIndex; fixtureIndex+= inc)
                {
                    var fixture = m_fixtures[fixtureIndex];
                    // Set before the assignment, so after a failed pass the error message names
                    // the fixture and address where it stopped.
                    m_problematicFixture = fixture;
                    m_executedFixtures.Add(fixture);
                    m_initialAddresses.Add(fixture.DMXAddress);
                    // The target is the anchor plus index times gap: addresses 10, 14 and 30 with
                    // a gap of 5 become 10, 15 and 20.
                    int newAddr = fixtureIndex * m_gap + firstAddr;
                    m_problematicAddress = newAddr;
                    fixture.DMXAddress = newAddr;
                    m_newAddresses.Add(fixture.DMXAddress);
                }
            }
            catch (Exception)
            {
                // Restores only the fixtures this pass already changed, using the lists that were
                // reset when the pass began.
                undo();
                return false;
            }


            return true;
        }

        public void undo()
        {
            // Walks backwards, mirroring the order in which the addresses were applied.
            for (int fixtureIndex = m_executedFixtures.Count - 1; fixtureIndex >= 0; fixtureIndex--)
            {               
                m_executedFixtures[fixtureIndex].DMXAddress = m_initialAddresses[fixtureIndex];
            }
        }

        public void redo()
        {            
            for (int fixtureIndex = 0; fixtureIndex < m_newAddresses.Count; fixtureIndex++)
            {
                m_executedFixtures[fixtureIndex].DMXAddress = m_newAddresses[fixtureIndex];
            }
        }

        public string Name
        {
            get
            {
                return "Re-gap DMX address";
            }
        }
    }
}

/*
 * Tracks which fixture occupies each address of one DMX universe, and how many channels are in
 * use. Each address has a slot that is null when free or holds the fixture patched there.
 * fillAddresses claims a fixture's run of slots starting at its DMXAddress, clearAddresses
 * releases them, and the query methods test a run without changing anything. When overlap is
 * allowed no slot is ever written, so every query succeeds and only the channel count moves. The
 * mutating methods lock the shared object passed to the constructor and bump UpdateCounter on each
 * change, failed fills included.
 */
using System;
using System.Collections.Generic;

namespace LE.Model.Fixtures
{
    public class DMXUniverseAddressSpace
    {
        List<Fixture> m_fixtures = new List<Fixture>();
        /// <summary>
        /// One entry per zero-based address; its length fixes NbAddresses.
        /// </summary>
        List<Fixture> m_addressFixtures = new List<Fixture>();
        bool m_allowOverlap;
        int m_nbUsedChannels;
        object m_lockObject;
        /// <summary>
        /// Incremented by every fill, clear and reset, so callers can tell the layout changed by
        /// comparing two readings.
        /// </summary>
        ulong m_updateCounter = 0;

        public DMXUniverseAddressSpace(bool allowOverlap, int nbAddresses, object lockObject)
        {
            m_lockObject = lockObject;
            m_allowOverlap = allowOverlap;
            for( var address = 0; address < nbAddresses; ++address)
            {
                m_addressFixtures.Add(null);
            }
        }

        public int NbAddresses { get { return m_addressFixtures.Count; } }

        public int NbUsedChannels { get { return m_nbUsedChannels; } }

        public bool AllowAddressOverlap { get { return m_allowOverlap; } }

        public List<Fixture> Fixtures { get { return m_fixtures; } }

        /// <summary>
        /// Returns the lowest start address at or after offset where nbChannels consecutive slots
        /// are free, or -1 if no such run fits before the end. After a collision, candidate starts
        /// stay on the grid offset + k*alignment.
        /// </summary>
        public int findFirstAvailableBlock(int nbChannels, int offset, int alignment)
        {
            if( m_allowOverlap )
            {
                return 0;
            }
            int curStart = offset;
            int curSize = 0;
            for( int i = curStart; i < m_addressFixtures.Count; ++i)
            {
                if (isAddressAvailable(i))
                {
                    curSize++;
                    if( curSize >= nbChannels )
                    {
                        return curStart;
                    }
                }
                else
                {
                    curSize = 0;
                    // Restarts the search at the next grid point past the occupied address; e.g.
                    // offset 1, alignment 4, occupied at 6: ceil(6/4)=2, so 2*4+1=9. Setting i to
                    // curStart-1 lets the loop's ++i resume exactly at 9. The formula divides by
                    // alignment, so alignment 1 makes every address a candidate.
                    curStart = (int)(Math.Ceiling((i + 1 - offset) / (double)alignment)) * alignment + offset;
                    i = curStart - 1;
                }
            }
            return -1;
        }

        bool isAddressAvailable(int address)
        {
            if (m_allowOverlap)
            {
                return true;
            }
            // Addresses outside the universe count as taken, so a block running past the end is
            // never reported as free.
            if (address < 0 || address > m_addressFixtures.Count - 1 )
            {
                return false;
            }
            return m_addressFixtures[address] == null;
        }

        public void fillAddresses(Fixture fixture)
        {
            var address = fixture.DMXAddress;
            var success = true;
            var failAddress = 0;
            lock (m_lockObject)
            {
                m_fixtures.Add(fixture);
                // The full width is counted before any slot is checked; the failure path below
                // takes back whatever was not filled.
                m_nbUsedChannels += fixture.NbChannels;
                if (!m_allowOverlap)
                {
                    for (var i = address; i < address + fixture.NbChannels; ++i)
                    {
                        if (!isAddressAvailable(i))
                        {
                            failAddress = i;
                            success = false;
                            break;
                        }
                        m_addressFixtures[i] = fixture;
                    }
                }
                if( !success )
                {
                    // Example: address 10, 4 channels, address 12 taken. The count rose by 4 and
                    // slots 10 and 11 were filled. This line subtracts 4-2=2, and clearAddresses
                    // then subtracts one per filled slot, so the count ends where it started.
                    m_nbUsedChannels -= fixture.NbChannels - (failAddress - address); // the channels that were not filled
                    clearAddresses(fixture);
                    // Addresses are zero-based internally but reported one-based in messages.
                    if (failAddress < 0 || failAddress > m_addressFixtures.Count - 1)
                    {
                        throw new ValidationException(string.Format("Address {0} is outside the universe.", failAddress + 1), "");
                    }
                    // failAddress lies inside the universe here, so its slot holds the fixture
                    // that blocked the fill.
                    var otherFixtureId = m_addressFixtures[failAddress].Id;
                    throw new ValidationException(string.Format("Address {0} is already assigned to fixture {1}.", failAddress + 1, otherFixtureId), "");
                }
                ++m_updateCounter;
            }
        }

        public void clearAddresses(Fixture fixture)
        {
            lock (m_lockObject)
            {
                // Scans every slot rather than the fixture's own range, so it still finds the
                // slots if the fixture's address or width changed after the fill. For a fixture
                // that holds no slots, the only effect is the counter bump.
                for (var i = 0; i < m_addressFixtures.Count; ++i)
                {
                    if (m_addressFixtures[i] == fixture)
                    {
                        m_addressFixtures[i] = null;
                        --m_nbUsedChannels;
                    }
                }
                // Contains guards this adjustment, so clearing the same fixture twice subtracts
                // its width only once.
                if (m_allowOverlap && m_fixtures.Contains(fixture)) m_nbUsedChannels -= fixture.NbChannels; // overlapping fixtures fill no slot
                m_fixtures.Remove(fixture);
                ++m_updateCounter;
            }
        }

        /// <summary>
        /// Checks, without locking or changing state, whether the fixture's current width fits at
        /// newAddress. Slots already held by the same fixture count as free, so a fixture can move
        /// by less than its width. A range running outside the universe returns false with
        /// conflictingFixture left null.
        /// </summary>
        public bool canChangeFixtureAddress(Fixture fixture, int newAddress, out Fixture conflictingFixture)
        {
            conflictingFixture = null;
            if (m_allowOverlap)
            {
                return true;
            }
            if ( newAddress < 0 )
            {
                return false;
            }
            for (var i = newAddress; i < newAddress + fixture.NbChannels; ++i)
            {
                if( i > m_addressFixtures.Count - 1 )
                {
                    return false;
                }
                if ( !isAddressAvailable(i) && m_addressFixtures[i] != fixture)
                {
                    conflictingFixture = m_addressFixtures[i];
                    return false;
                }
            }
            return true;
        }

        public ulong UpdateCounter { get { return m_updateCounter; } }

        public void reset()
        {
            lock (m_lockObject)
            {
                m_fixtures.Clear();
                m_nbUsedChannels = 0;
                for (var i = 0; i < m_addressFixtures.Count; ++i)
                {
                    m_addressFixtures[i] = null;
                }
                ++m_updateCounter;
            }
        }
    }
}

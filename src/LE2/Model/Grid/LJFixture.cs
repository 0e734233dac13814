/*
 * Turns activable items into console fixture attributes. Each registered item with an enabled id
 * gets a private ActivableItemFixture that owns two attributes, activation and speed. LJFixture
 * adds these to its own flat list and maps each one back to its item. evaluate pushes modified
 * attribute values into the item's activation or time-multiplier formula by overriding it, and
 * clears the override otherwise. Id changes are checked before they apply, and afterwards
 * disabling an id removes the item's attributes while enabling one adds them. Adding and removing
 * hold the console lock and raise AttributeAdded or AttributeDeleted for each attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LE.Model;
using LE.Model.Fixtures;
using Attribute = LE.Model.Fixtures.Attribute;

namespace LE2.Model.Grid
{
    /**
     * A LE.Model.Fixtures.Fixture that automatically generates attributes for active items in Jalromex panels
     */
    public class LJFixture : LE.Model.Fixtures.Fixture
    {
        public delegate void AttributeAddedHandler(Attribute attribute);
        public event AttributeAddedHandler AttributeAdded;
        public delegate void AttributeDeletedHandler(Attribute attribute);
        public event AttributeDeletedHandler AttributeDeleted;

        /// <summary>
        /// Holds an entry for every attribute in m_attributes, pointing at its owning item;
        /// evaluate and the uniqueness check read it.
        /// </summary>
        Dictionary<Attribute, ActivableItem> m_attributeItems = new Dictionary<Attribute, ActivableItem>();
        /// <summary>
        /// Holds one entry per item currently exposed, which is only items whose id is not the
        /// disabled id.
        /// </summary>
        Dictionary<ActivableItem, ActivableItemFixture> m_itemFixtures = new Dictionary<ActivableItem, ActivableItemFixture>();

        List<Attribute> m_attributes = new List<Attribute>();
        List<Output> m_outputs = new List<Output>();

        /**
         * An activable item fixture is a fixture for a specific Activable item
         * It handles a number of attributes event if they aren't visible to the user on the fixture
         */
        private class ActivableItemFixture : LE.Model.Fixtures.Fixture
        {
            /// <summary>
            /// Becomes null after onDelete, after which Name would throw a NullReferenceException.
            /// </summary>
            ActivableItem m_item;
            List<Attribute> m_attributes = new List<Attribute>();
            List<Output> m_outputs = new List<Output>();

            /// <summary>
            /// Attributes are built before the fixture is handed to the registrar, so they already
            /// exist when it is added.
            /// </summary>
            public ActivableItemFixture(ActivableItem item, IConsole console) : base(null, console)
            {
                m_item = item;
                Group = item.Name;
                this.Id = item.ActivableId;

                m_item.ActivableIdChanged += new ActivableItemDef.ActivableIdChangedHandler(m_item_ActivableIdChanged);
                m_item.NameChanged += new ActivableItemDef.NameChangedHandler(m_item_NameChanged);

                initAttributes();

                console.Registrar.addInternalFixture(this);
            }

            public void onDelete()
            {
                // Clearing both overrides hands control back to the item's own formulas once its
                // attributes are gone.
                m_item.TimeMultiplierFormula.IsOverridden = false;
                m_item.ActivationFormula.IsOverridden = false;
                m_item.ActivableIdChanged -= m_item_ActivableIdChanged;
                m_item.NameChanged -= m_item_NameChanged;
                Console.Registrar.removeInternalFixture(this);
                m_item = null;
            }

            public override ActivableItem AssociatedActivableItem {
                get
                {
                    return m_item;
                }
            }

            private void m_item_NameChanged(ActivableItem item, string newName)
            {
                Group = newName;
            }

            private void initAttributes()
            {
                // Each item fixture gets exactly two attributes, activation at offset 0 and speed
                // at offset 1, each set up against this fixture before being stored.
                var attribute = new GenericAttribute(new LE2.Model.Fixtures.Capabilities.AttributeInfo(
                    "activation",
                    LE.Model.Fixtures.Attribute.EAttributeType.itemActivation,
                    "activation",
                    0,
                    100,
                    0,
                    "%",
                    LE.Model.Fixtures.Attribute.EMergeMode.ACTIVATION_HTP
                    ));

                attribute.setup(this);
                attribute.FixtureOffset = 0;
                m_attributes.Add(attribute);

                attribute = new GenericAttribute(new LE2.Model.Fixtures.Capabilities.AttributeInfo(
                    "speed",
                    LE.Model.Fixtures.Attribute.EAttributeType.itemSpeed,
                    "speed",
                    0,
                    5,
                    0,
                    "x",
                    LE.Model.Fixtures.Attribute.EMergeMode.HTP
                    ));

                attribute.setup(this);
                attribute.FixtureOffset = 1;
                m_attributes.Add(attribute);
            }

            public override List<Attribute> Attributes {
                get
                {
                    return m_attributes;
                }
            }

            private void m_item_ActivableIdChanged(ActivableItem item)
            {
                // A disabled id is ignored so the fixture keeps its last valid Id; LJFixture
                // removes the fixture through its own handler.
                if (item.ActivableId == ActivableItemDef.DISABLED_ID) return;
                this.Id = item.ActivableId;
            }

            public override string Name {
                get
                {
                    return m_item.ActivableId;
                }
            }

            public override List<Output> Outputs
            {
                get
                {
                    return m_outputs;
                }
            }

            protected override void validateId(ref string id)
            {
                validateFutureId(ref id);
            }
            /// <summary>
            /// Trims and lowercases the id in place, e.g. "  Foo " becomes "foo", so the normalised
            /// value flows back to the caller through ref. An id that is empty after trimming
            /// throws ValidationException.
            /// </summary>
            public static void validateFutureId(ref string id)
            {
                id = id.Trim();
                id = id.ToLower();
                if (id.Length == 0) throw new ValidationException("I see no id but emptiness.", "");
            }

            protected override ulong computeIdOrder()
            {
                // Forces the id to exactly 13 characters before the base-26 conversion. For
                // example, "bar" is padded with 10 'a's and uppercased to "BARAAAAAAAAAA", and a
                // longer id keeps only its first 13 characters.
                string modifiedId = this.Id;
                if (modifiedId.Length > 13)
                {
                    modifiedId = modifiedId.Substring(0, 13);
                }
                else if (modifiedId.Length < 13)
                {
                    // Padding first adds trailing spaces and Replace then turns every space into
                    // 'a', including any spaces inside the id.
                    modifiedId = string.Format("{0,-" + 13.ToString() + "}", modifiedId).Replace(' ', 'a');
                }
                return convertBase26ToInt(modifiedId.ToUpperInvariant()) + 1000000;
            }
        }


        /**
         * LJFixture constructor
         */
        public LJFixture(IConsole console) : base(null, console)
        {
            this.Group = "Jalromex";
        }

        public override string Name
        {
            get
            {
                return "Jalromex";
            }
        }

        /**
         * The console shouldn't evaluate it but we need to set the fixture up
         */
        public void evaluate()
        {
            // Every attribute here has an entry in m_attributeItems because addItem adds to both
            // collections together, so the indexer lookups find their item.
            foreach (var attribute in m_attributes)
            {
                BaseFormula formula;
                // Any attribute type other than itemActivation, which means speed, drives the
                // time-multiplier formula.
                if (attribute.Type == Attribute.EAttributeType.itemActivation)
                {
                    formula = m_attributeItems[attribute].ActivationFormula;
                }
                else
                {
                    formula = m_attributeItems[attribute].TimeMultiplierFormula;
                }
                // A modified value is committed and then forced into the formula; an unmodified
                // attribute releases the override so the formula computes its own value.
                if (attribute.IsModified)
                {
                    attribute.commitValue();
                    formula.IsOverridden = true;
                    formula.Value = attribute.Value;
                }
                else
                {
                    formula.IsOverridden = false;
                }
            }
        }

        public override List<Attribute> Attributes
        {
            get
            {
                return m_attributes;
            }
        }

        public BaseFormula getActivationFormulaForActivableItemId(string id)
        {
            // Matches ids ordinal and case-insensitively and returns the first match, or null when
            // no exposed item has that id.
            var item = m_itemFixtures.Keys.FirstOrDefault(a => string.Equals(a.ActivableId, id, StringComparison.OrdinalIgnoreCase));

            return item?.ActivationFormula;
        }

        public BaseFormula getSpeedFormulaForActivableItemId(string id)
        {
            var item = m_itemFixtures.Keys.FirstOrDefault(a => string.Equals(a.ActivableId, id, StringComparison.OrdinalIgnoreCase));
            return item?.TimeMultiplierFormula;
        }

        public IReadOnlyCollection<Attribute> getAttributesForActivableItem(ActivableItem item)
        {
            if (m_itemFixtures.ContainsKey(item))
            {
                return m_itemFixtures[item].Attributes;
            }
            // Items that are unregistered or have a disabled id get an empty collection rather
            // than null.
            return Array.Empty<LE.Model.Fixtures.Attribute>();
        }

        public override List<Output> Outputs
        {
            get
            {
                return m_outputs;
            }
        }

        /// <summary>
        /// Subscribing before addItem keeps an item that starts disabled listening, so giving it an
        /// id later adds its attributes.
        /// </summary>
        public void register(ActivableItem item)
        {
            item.ActivableBeforeIdChange += item_ActivableBeforeIdChange;
            item.ActivableIdChanged += item_ActivableIdChanged;
            addItem(item);
        }

        public void unregister(ActivableItem item)
        {
            item.ActivableBeforeIdChange -= item_ActivableBeforeIdChange;
            item.ActivableIdChanged -= item_ActivableIdChanged;
            removeItem(item);

        }

        /// <summary>
        /// The disabled id is always accepted. Any other new id is normalised through the ref
        /// parameter and refused with a ValidationException if it is empty or already used by
        /// another exposed item.
        /// </summary>
        private bool item_ActivableBeforeIdChange(ActivableItem item, string oldName, ref string newName)
        {
            if (newName == ActivableItemDef.DISABLED_ID) return true;
            ActivableItemFixture.validateFutureId(ref newName);
            if (!isActivableItemNameUnique(item, newName, out var otherItem))
            {
                throw new ValidationException("The id '" + newName + "'  is already taken by " + otherItem.Name, "");
            }
            return true;
        }

        /// <summary>
        /// An already exposed item is left alone here because its ActivableItemFixture updates its
        /// own Id.
        /// </summary>
        private void item_ActivableIdChanged(ActivableItem item)
        {
            if (item.ActivableId == ActivableItemDef.DISABLED_ID)
            {
                removeItem(item);
                return;
            }
            if (!m_itemFixtures.ContainsKey(item))
            {
                addItem(item);
            }
        }

        /// <summary>
        /// Each item appears once per attribute in m_attributeItems.Values, which only repeats the
        /// same check. The item itself is skipped so it may keep its own id, and the comparison
        /// uses current-culture case-insensitive matching.
        /// </summary>
        private bool isActivableItemNameUnique(ActivableItem item, string newName, out ActivableItem otherItem)
        {
            otherItem = null;
            foreach (var other in m_attributeItems.Values)
            {
                if (other != item && string.Equals(newName, other.ActivableId, StringComparison.CurrentCultureIgnoreCase))
                {
                    otherItem = other;
                    return false;
                }
            }
            return true;
        }

        private void addItem(ActivableItem item)
        {
            // Holding the console lock keeps the attribute list and map from changing while other
            // code that locks the same object runs.
            lock (Console.LockObject)
            {
                if (item.ActivableId == ActivableItemDef.DISABLED_ID) return;

                // Only the fixture creation is guarded. m_attributeItems.Add throws on a duplicate
                // key, so adding an item whose attributes are already listed fails.
                if (!m_itemFixtures.ContainsKey(item))
                {
                    createAttributesForItem(item);
                }
                foreach (var attribute in m_itemFixtures[item].Attributes)
                {
                    m_attributes.Add(attribute);
                    m_attributeItems.Add(attribute, item);
                    AttributeAdded?.Invoke(attribute);
                }
            }
        }

        private void createAttributesForItem(ActivableItem item)
        {
            try
            {
                string id = item.ActivableId;
                // Reuses the before-change check with an empty old name, so a new item needs a
                // valid, unique id. The normalised copy in id is discarded, and the item's own id
                // is not changed.
                this.item_ActivableBeforeIdChange(item, "", ref id);
            }
            catch (ValidationException ex)
            {
                // The ValidationException is wrapped in a plain Exception, so callers that catch
                // only ValidationException will not catch this one.
                throw new Exception("The activable item has an invalid id", ex);
            }

            m_itemFixtures[item] = new ActivableItemFixture(item, this.Console);
        }

        private void removeItem(ActivableItem item)
        {
            lock (Console.LockObject)
            {
                // Items never exposed, or already removed, pass through silently.
                if (m_itemFixtures.ContainsKey(item))
                {
                    var itemFixture = m_itemFixtures[item];
                    foreach(var attribute in itemFixture.Attributes)
                    {
                        m_attributes.Remove(attribute);
                        m_attributeItems.Remove(attribute);
                        AttributeDeleted?.Invoke(attribute);
                    }
                    // onDelete runs after the attributes are withdrawn, then the fixture entry is
                    // dropped so a later enable builds a fresh one.
                    itemFixture.onDelete();
                    m_itemFixtures.Remove(item);
                }
            }
        }

    }
}

/*
 * Turns HID usage page and usage id pairs into readable names. HidUsage holds an immutable pair.
 * Its name-based properties query the UsageTable singleton each time they are read, and that
 * singleton is built on first use. UsageTable scans its page entries linearly, and only the
 * Generic Desktop page (1) has entries. A known page and id yields the table name. A known page
 * with an unlisted id yields the id in decimal. An unknown page yields "Unknown usage: 0x"
 * followed by the id in lowercase hex.
 */
using System;
using System.Collections.Generic;
using Rewired.Utils;

internal sealed class HidUsage {

    private ushort _usagePage;
    private ushort _usageId;

    /// <summary>
    /// This factory only forwards to the public constructor.
    /// </summary>
    public static HidUsage Create(ushort usagePage, ushort usageId) {
        return new HidUsage(usagePage, usageId);
    }

    ///<summary>Constructs a HidUsage from a usage page and usage id.</summary>
    public HidUsage(ushort usagePage, ushort usageId) {
        _usagePage = usagePage;
        _usageId = usageId;
    }

    ///<summary>Returns the the usage page.</summary>
    public ushort UsagePage {
        get { return _usagePage; }
    }

    ///<summary>Returns the the usage id.</summary>
    public ushort UsageId {
        get { return _usageId; }
    }

    ///<summary>Gets the usage name.</summary>
    public string UsageName {
        get {
            // The name is looked up again on every read rather than cached on the instance.
            return UsageTable.Instance.GetUsageName(_usagePage, _usageId);
        }
    }

    ///<summary>Gets description string.</summary>
    public string Description {
        // For example, page 1 with usage 0x30 produces "X (0x1 : 0x30)", using uppercase hex
        // without padding.
        get { return string.Format("{0} (0x{1:X} : 0x{2:X})", UsageName, _usagePage, _usageId); }
    }

    ///<summary>Gets a description of the usage.</summary>
    public string DisplayText {
        // For page 1 with usage 0x30 this gives "HID Usage: X".
        get { return string.Format("HID Usage: {0}", UsageName); }
    }

    ///<summary>Determines if the usage corresponds to the supplied usage page and usage id.</summary>
    public bool Matches(ushort usagePage, ushort usageId) {
        // Both values must be equal; a matching id on a different page returns false.
        return _usagePage == usagePage && _usageId == usageId;
    }
}

internal sealed class UsageTable {

    private static UsageTable _instance;
    private UsagePageEntry[] _lookupTables;

    public static UsageTable Instance {
        get {
            // The table is built on the first access and the same instance is reused afterwards.
            if(_instance == null) {
                var tables = CreateUsageLookup();
                _instance = new UsageTable(tables);
            }
            return _instance;
        }
    }

    public UsageTable(UsagePageEntry[] lookupTables) {            
        _lookupTables = lookupTables;
    }

    /// <summary>
    /// This takes uint parameters, so the ushort values from HidUsage widen without loss.
    /// </summary>
    public string GetUsageName(uint usagePage, uint usage)
    {            
        for (int i = 0; i < _lookupTables.Length; i++)
        {
            // The first entry with a matching page wins, so a later entry for the same page would
            // never be consulted.
            if(_lookupTables[i].UsagePage == usagePage) {
                string description;
                if(_lookupTables[i].UsageNames.TryGetValue(usage, out description)) {
                    // The dictionary is indexed a second time, which yields the same string
                    // already held in description.
                    return _lookupTables[i].UsageNames[usage];
                }
                else {

                    // An unlisted id on a known page returns its decimal digits; for example, page
                    // 1 with usage 9 returns "9".
                    return usage.ToString();
                }
            }
        }
        // For a page with no entry, for example page 2 with usage 255, the result is "Unknown
        // usage: 0xff".
        return "Unknown usage: 0x" + usage.ToString("x");
    }

    private static UsagePageEntry[] CreateUsageLookup() {

        var tables = new UsagePageEntry[] {
            new UsagePageEntry {
                // The ids in this page are sparse; any gap, such as 9 through 47, falls through to
                // the decimal fallback.
                UsagePage = 1u,
                PageName = "Generic Desktop",
                UsageNames = new Dictionary<uint, string> {
                    { 0u, "Undefined"},
                    { 1u, "Pointer"},
                    { 2u, "Mouse"},
                    { 3u, "Reserved"},
                    { 4u, "Joystick"},
                    { 5u, "Game Pad"},
                    { 6u, "Keyboard"},
                    { 7u, "Keypad"},
                    { 8u, "Multi-axis Controller"},
                    { 48u, "X"},
                    { 49u, "Y"},
                    { 50u, "Z"},
                    { 51u, "Rx"},
                    { 52u, "Ry"},
                    { 53u, "Rz"},
                    { 54u, "Slider"},
                    { 55u, "Dial"},
                    { 56u, "Wheel"},
                    { 57u, "Hat Switch"},
                    { 58u, "Counted Buffer"},
                    { 59u, "Byte Count" },
                    { 60u, "Motion Wakeup"},
                    { 64u, "Vx"},
                    { 65u, "Vy"},
                    { 66u, "Vz"},
                    { 67u, "Vbrx"},
                    { 68u, "Vbry"},
                    { 69u, "Vbrz"},
                    { 70u, "Vno"},
                    { 128u, "System Control"},
                    { 129u, "System Power Down"},
                    { 130u, "System Sleep"},
                    { 131u, "System Wake Up"},
                    { 132u, "System Context Menu"},
                    { 133u, "System Main Menu"},
                    { 134u, "System App Menu"},
                    { 135u, "System Menu Help"},
                    { 136u, "System Menu Exit"},
                    { 137u, "System Menu Select"},
                    { 138u, "System Menu Right"},
                    { 139u, "System Menu Left"},
                    { 140u, "System Menu Up"},
                    { 141u, "System Menu Down"},
                    { 144u, "D-pad Up"},
                    { 145u, "D-pad Down"},
                    { 146u, "D-pad Right"},
                    { 147u, "D-pad Left"},
                }
            },
        };
        return tables;
    }
}

/// <summary>
/// GetUsageName reads only UsagePage and UsageNames here; PageName is carried along but not used by
/// the lookup.
/// </summary>
internal class UsagePageEntry {

    public uint UsagePage;
    public string PageName;
    public Dictionary<uint, string> UsageNames;
}

/*
 * Holds an immutable record of one item's ammunition data: the raw and typed weapon type and
 * ranged style, a damage multiplier, a reported count of compatible ammunition, and a published
 * list of compatible ammunition item ids, together with a status string and detail text. The
 * constructor copies the given id array before wrapping it read-only. CreateUnavailable builds the
 * failure form, with every optional value null and an empty id list.
 */
namespace Dortelio.Sons
{
    public sealed class ItemAmmunitionSnapshot
    {
        /// <summary>
        /// Read-only wrapper over a private clone of the constructor's array, so changing the
        /// caller's array later does not change this snapshot.
        /// </summary>
        private readonly System.Collections.Generic.IReadOnlyList<int?> _compatibleAmmoItemIds;

        internal ItemAmmunitionSnapshot(
            int itemId,
            string status,
            string detail,
            int? rawWeaponType,
            ItemWeaponType? weaponType,
            int? rawRangedStyle,
            ItemRangedStyle? rangedStyle,
            float? ammoDamageMultiplier,
            int? compatibleAmmoCount,
            int?[] compatibleAmmoItemIds,
            bool truncated)
        {
            ItemId = itemId;
            // The capture time is taken once here in UTC and stored as a round-trip "O" format
            // string, not as a DateTimeOffset.
            CapturedUtc = System.DateTimeOffset.UtcNow.ToString("O");
            Status = status;
            Detail = detail;
            RawWeaponType = rawWeaponType;
            WeaponType = weaponType;
            RawRangedStyle = rawRangedStyle;
            RangedStyle = rangedStyle;
            AmmoDamageMultiplier = ammoDamageMultiplier;
            CompatibleAmmoCount = compatibleAmmoCount;
            // Array.AsReadOnly wraps without copying, so the Clone is what isolates the snapshot.
            // A null array would throw at this point.
            _compatibleAmmoItemIds = System.Array.AsReadOnly(
                (int?[])compatibleAmmoItemIds.Clone());
            Truncated = truncated;
        }

        public int ItemId { get; }
        public string CapturedUtc { get; }
        /// <summary>
        /// True only when Status is exactly "READY" under ordinal, case-sensitive comparison, so a
        /// snapshot from CreateUnavailable always reports false.
        /// </summary>
        public bool Ready => Status == "READY";
        public string Status { get; }
        public string Detail { get; }
        public int? RawWeaponType { get; }
        public ItemWeaponType? WeaponType { get; }
        public int? RawRangedStyle { get; }
        public ItemRangedStyle? RangedStyle { get; }
        public float? AmmoDamageMultiplier { get; }
        /// <summary>
        /// This is the count the caller reported, and it can differ from
        /// PublishedCompatibleAmmoCount, which counts the entries actually stored in the list.
        /// </summary>
        public int? CompatibleAmmoCount { get; }
        public System.Collections.Generic.IReadOnlyList<int?> CompatibleAmmoItemIds =>
            _compatibleAmmoItemIds;
        public int PublishedCompatibleAmmoCount => _compatibleAmmoItemIds.Count;
        public bool Truncated { get; }
        /// <summary>
        /// Every instance returns 64, and nothing in this class trims the list to that size. The
        /// Truncated flag is taken from the caller, not computed here.
        /// </summary>
        public int MaxPublishedCompatibleAmmo => 64;

        internal static ItemAmmunitionSnapshot CreateUnavailable(int itemId, string detail)
        {
            return new ItemAmmunitionSnapshot(
                itemId,
                "UNAVAILABLE",
                detail,
                null,
                null,
                null,
                null,
                null,
                null,
                System.Array.Empty<int?>(),
                false);
        }
    }
}

namespace Elvatec.Content
{
    /// <summary>
    /// Eine Rezeptrolle der „Geheimen Rezepte": lehrt die genannten Kochrezepte;
    /// legendäre Rollen tragen einen eigenen Untertitel.
    /// </summary>
    internal sealed class ScrollDef
    {
        /// <summary>
        /// Derived from Key, so a scroll's item id is always "KM_Scroll_" followed by its key.
        /// </summary>
        public string Id => "KM_Scroll_" + Key;
        public string Key;
        /// <summary>Schlüssel unter den Unique-Keys des Spielers; wer ihn hält, darf die
        /// Rezepte der Rolle entdecken.</summary>
        public string UniqueKey => "km_secret_" + Key.ToLowerInvariant();
        public string Product;
        /// <summary>
        /// Empty by default: such a scroll teaches nothing and Recipes returns an empty list.
        /// </summary>
        public string[] Teaches = new string[0];
        public bool Legendary;
    }

    /// <summary>
    /// Ein möglicher Rollen-Fund in einer Truhe: je Truhe eine Chance, höchstens eine Rolle.
    /// </summary>
    internal sealed class ChestLootDef
    {
        /// <summary>Prefab-Name der Truhe.</summary>
        public string Chest;
        /// <summary>Wahrscheinlichkeit (0..1), dass die Truhe die Rolle enthält.</summary>
        public float Chance;
        /// <summary>Rollentopf: (Rezeptrolle, Gewicht) – eine Rolle kann mehrfach drin sein.</summary>
        public (string Item, int Weight)[] Pool = new (string, int)[0];
    }
}

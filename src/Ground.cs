namespace BuildMenu
{
    // Whether what is in hand works the ground: a hoe, a cultivator and the
    // like. The answer is kept per piece table, so only the first lookup of a
    // new table walks its pieces.
    internal static class Ground
    {
        private static PieceTable table;
        private static bool ground;

        internal static bool InHand()
        {
            var player = Player.m_localPlayer;
            var set = player != null ? player.m_buildPieces : null;
            if (set == null) return false;
            // Cached by reference, so a table whose pieces change after the first lookup keeps its
            // old answer.
            if (set == table) return ground;
            table = set;

            // A table counts as ground when at least half of its pieces change
            // the terrain or are plants.
            int read = 0, terraformers = 0;
            foreach (var prefab in set.m_pieces)
            {
                if (prefab == null) continue;
                read++;
                if (prefab.GetComponent<TerrainOp>() != null || prefab.GetComponent<TerrainModifier>() != null
                    || prefab.GetComponent<Plant>() != null) terraformers++;
            }
            // For example, 3 of 6 pieces counts as ground. An empty or all-null table never does.
            // Doubling avoids integer division.
            ground = read > 0 && terraformers * 2 >= read;
            return ground;
        }
    }
}

/*
 * Tests the server's Grille board by writing small XML maps to temporary files, loading them with
 * Open, then driving Move, Attack and ResetUpdates and checking cells, species totals and the set
 * of updated cells. The helpers build a 3x3 map from element snippets and check that each species
 * total equals the sum of its cells, which most tests repeat after changing the board. Open tests
 * cover reloading an already played board and rejecting bad files; move tests cover plain moves,
 * sure wins at the thresholds, random battles below them, gathered attacks and cheats that must
 * leave the board unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Species = VampiresVSWerewolves.Grille.Species;
using Coord = VampiresVSWerewolves.Grille.Coord;

namespace VampiresVSWerewolves
{
    /// <summary>
    /// Le plateau du serveur, chargé et joué comme le fait MainWindow : new Grille(), Open, puis
    /// Move et Attack.
    /// </summary>
    public class GrilleTests
    {
        #region Aides

        /// <summary>
        /// Returns a fresh temporary path; with a null content nothing is written, so the path
        /// names a missing file, which the null test case uses. The caller deletes the file.
        /// </summary>
        static string Fichier(string contenu)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            if (contenu != null)
                File.WriteAllText(path, contenu);
            return path;
        }

        /// <summary>
        /// Ouvre une carte de 3 lignes et 3 colonnes faite des éléments donnés.
        /// </summary>
        static Grille Carte(string éléments)
        {
            // Rows and Columns are both 3, so valid coordinates run from 0 to 2 on each axis.
            string path = Fichier("<?xml version=\"1.0\"?>\n<Map Rows=\"3\" Columns=\"3\">" + éléments + "</Map>");
            Grille g = new Grille();
            g.Open(path);
            File.Delete(path);
            return g;
        }

        static int Somme(Grille g, Species s)
        {
            // Cells is a two-dimensional array; Cast flattens it so LINQ can filter on Content and
            // add up Occurrences.
            return g.Cells.Cast<Grille.Cell>().Where(c => c.Content == s).Sum(c => c.Occurrences);
        }

        /// <summary>
        /// Le total de chaque espèce est la somme de ses cases.
        /// </summary>
        static void TotauxCohérents(Grille g)
        {
            Assert.Equal(g.HumansCount, Somme(g, Species.Humans));
            Assert.Equal(g.VampiresCount, Somme(g, Species.Vampires));
            Assert.Equal(g.WerewolvesCount, Somme(g, Species.WereWolves));
        }

        /// <summary>
        /// Four vampires and two werewolves in opposite corners, with no humans, so the two sides
        /// start two cells apart.
        /// </summary>
        const string V4_W2 = "<Vampires X=\"0\" Y=\"0\" Count=\"4\"/><Werewolves X=\"2\" Y=\"2\" Count=\"2\"/>";

        #endregion

        #region Open

        [Fact]
        public void Open_charge_la_carte_livrée()
        {
            // Comme pour une nouvelle partie, la carte est rechargée sur un plateau déjà joué
            Grille g = Carte(V4_W2 + "<Humans X=\"0\" Y=\"1\" Count=\"3\"/>");
            Assert.Single(g.HumansHomesCoordinates);
            // Loaded over the same instance: the checks below show nothing from the first map is
            // kept, for example only map.xml's three human homes are listed.
            g.Open("map.xml");
            Assert.Equal(5, g.RowsCount);
            Assert.Equal(6, g.ColumnsCount);
            Assert.Equal(4, g.VampiresCount);
            Assert.Equal(4, g.WerewolvesCount);
            Assert.Equal(9, g.HumansCount);
            Assert.Equal(new Coord(0, 0), g.VampiresHomeCoordinates);
            Assert.Equal(new Coord(5, 4), g.WerewolvesHomeCoordinates);
            Assert.Equal(new[] { new Coord(2, 2), new Coord(0, 4), new Coord(5, 0) }, g.HumansHomesCoordinates);
            // The first index is the column: with 6 columns and 5 rows, Cells[5, 0] and Cells[5,
            // 4] sit on the last column.
            Assert.Equal(Species.Humans, g.Cells[5, 0].Content);
            Assert.Equal(3, g.Cells[5, 0].Occurrences);
            Assert.True(g.Cells[5, 4].IsWereWolvesHome);
            TotauxCohérents(g);

            // Reloading a map with no humans must empty the human homes list.
            string path = Fichier("<?xml version=\"1.0\"?>\n<Map Rows=\"3\" Columns=\"3\">" + V4_W2 + "</Map>");
            g.Open(path);
            File.Delete(path);
            Assert.Empty(g.HumansHomesCoordinates);
        }

        /// <summary>
        /// Cases: a missing file, a wrong root element, an extra Depth attribute and a second
        /// Vampires element. Assert.Throws with a Type checks the exact type, so the last case
        /// needs a plain Exception.
        /// </summary>
        [Theory]
        [InlineData(null, typeof(IOException))] // fichier absent
        [InlineData("<?xml version=\"1.0\"?>\n<Carte Rows=\"3\" Columns=\"3\"/>", typeof(IOException))]
        [InlineData("<?xml version=\"1.0\"?>\n<Map Rows=\"3\" Columns=\"3\" Depth=\"1\"/>", typeof(IOException))]
        [InlineData("<?xml version=\"1.0\"?>\n<Map Rows=\"3\" Columns=\"3\">" + V4_W2 + "<Vampires X=\"1\" Y=\"1\" Count=\"2\"/></Map>", typeof(Exception))]
        public void Open_rejette_une_carte_invalide(string contenu, Type attendue)
        {
            string path = Fichier(contenu);
            Assert.Throws(attendue, () => new Grille().Open(path));
            File.Delete(path);
        }

        #endregion

        #region Move et Attack

        [Fact]
        public void Move_vers_une_case_vide_puis_dans_une_case_amie()
        {
            Grille g = Carte(V4_W2);
            // Moving 3 of the 4 vampires leaves 1 behind; both cells are recorded as updated.
            g.Move(Species.Vampires, new Coord(0, 0), new Coord(1, 1), 3);
            Assert.Equal(1, g.Cells[0, 0].Occurrences);
            Assert.Equal(Species.Vampires, g.Cells[1, 1].Content);
            Assert.Equal(3, g.Cells[1, 1].Occurrences);
            Assert.True(new HashSet<Coord> { new Coord(0, 0), new Coord(1, 1) }.SetEquals(g.UpdatedCells));
            g.ResetUpdates();
            Assert.Empty(g.UpdatedCells);

            // Moving back into a friendly cell merges the groups: 1 + 3 = 4, and (1,1) becomes
            // empty.
            g.Move(Species.Vampires, new Coord(1, 1), new Coord(0, 0), 3);
            Assert.True(g.Cells[1, 1].IsEmpty);
            Assert.Equal(4, g.Cells[0, 0].Occurrences);
            Assert.Equal(4, g.VampiresCount);
            Assert.Equal(2, g.WerewolvesCount);
            TotauxCohérents(g);
        }

        [Fact]
        public void Move_gagne_sûrement_aux_seuils()
        {
            // 4 contre 4 humains suffisent ; contre les loups il en faut 1,5 fois plus : 6 contre 4
            Grille g = Carte("<Vampires X=\"0\" Y=\"1\" Count=\"10\"/><Humans X=\"1\" Y=\"0\" Count=\"4\"/><Werewolves X=\"1\" Y=\"1\" Count=\"4\"/>");
            // 4 against 4 humans wins and converts them: 4 + 4 = 8 on the cell, and vampires total
            // 6 + 8 = 14.
            g.Move(Species.Vampires, new Coord(0, 1), new Coord(1, 0), 4);
            Assert.Equal(Species.Vampires, g.Cells[1, 0].Content);
            Assert.Equal(8, g.Cells[1, 0].Occurrences);
            Assert.Equal(0, g.HumansCount);
            Assert.Equal(14, g.VampiresCount);

            // 6 against 4 werewolves is exactly 1.5 times: all werewolves die with no vampire
            // loss, so the total stays 0 + 8 + 6 = 14.
            g.Move(Species.Vampires, new Coord(0, 1), new Coord(1, 1), 6);
            Assert.Equal(Species.Vampires, g.Cells[1, 1].Content);
            Assert.Equal(6, g.Cells[1, 1].Occurrences);
            Assert.Equal(0, g.WerewolvesCount);
            Assert.Equal(14, g.VampiresCount);
            TotauxCohérents(g);
        }

        /// <summary>
        /// 3 des 5 vampires attaquent sous le seuil : le tirage fait gagner l'un ou l'autre camp, qui
        /// garde la case avec au plus son nombre, et l'autre perd tous ses pions engagés.
        /// </summary>
        [Theory]
        [InlineData("Werewolves", 3, Species.WereWolves)] // égalité
        [InlineData("Humans", 4, Species.Humans)]
        public void Move_bataille_aléatoire(string défenseurs, int nbDéfenseurs, Species espèce)
        {
            var gagnants = new HashSet<Species>();
            // The outcome is random, so 200 fresh boards give each side a chance to win.
            for (int essai = 0; essai < 200; essai++)
            {
                Grille g = Carte(string.Format("<Vampires X=\"0\" Y=\"1\" Count=\"5\"/><{0} X=\"1\" Y=\"1\" Count=\"{1}\"/>", défenseurs, nbDéfenseurs));
                g.Move(Species.Vampires, new Coord(0, 1), new Coord(1, 1), 3);
                Grille.Cell lieu = g.Cells[1, 1];
                gagnants.Add(lieu.Content);
                if (lieu.Content == Species.Vampires)
                {
                    // A vampire win keeps at most the 3 attackers and removes every defender.
                    Assert.InRange(lieu.Occurrences, 1, 3);
                    Assert.Equal(0, Somme(g, espèce));
                }
                else if (lieu.Content == espèce)
                {
                    Assert.InRange(lieu.Occurrences, 1, nbDéfenseurs);
                    // A defender win leaves only the 2 vampires that stayed on (0,1).
                    Assert.Equal(2, g.VampiresCount);
                }
                TotauxCohérents(g);
            }
            // The holder may be nobody, but over 200 tries both the vampires and the defenders
            // must have won at least once.
            Assert.Subset(new HashSet<Species> { Species.None, Species.Vampires, espèce }, gagnants);
            Assert.Superset(new HashSet<Species> { Species.Vampires, espèce }, gagnants);
        }

        [Fact]
        public void Attack_rassemble_les_pions_autour_de_la_cible()
        {
            // La cible (0,1) est au bord : ses voisins (0,0) et (1,0) attaquent ensemble
            Grille g = Carte(V4_W2 + "<Humans X=\"0\" Y=\"1\" Count=\"3\"/>");
            // Splits the attackers over two neighbours of the target: 3 on (0,0) and 1 on (1,0).
            g.Move(Species.Vampires, new Coord(0, 0), new Coord(1, 0), 1);
            g.ResetUpdates();
            // The 3 + 1 = 4 gathered vampires beat the 3 humans and convert them, giving 7 on the
            // target and emptying both source cells.
            g.Attack(Species.Vampires, new Coord(0, 1));
            Assert.Equal(Species.Vampires, g.Cells[0, 1].Content);
            Assert.Equal(7, g.Cells[0, 1].Occurrences);
            Assert.True(g.Cells[0, 0].IsEmpty && g.Cells[1, 0].IsEmpty);
            Assert.True(new HashSet<Coord> { new Coord(0, 0), new Coord(1, 0), new Coord(0, 1) }.SetEquals(g.UpdatedCells));
            Assert.Equal(7, g.VampiresCount);
            TotauxCohérents(g);

            // The werewolves' only group is on (2,2), two cells from the target, and the attack is
            // refused as a cheat naming them.
            CheatException cheat = Assert.Throws<CheatException>(() => g.Attack(Species.WereWolves, new Coord(0, 1)));
            Assert.Equal(Species.WereWolves, cheat.Tricheur);
        }

        [Theory]
        [InlineData(Species.WereWolves, 0, 0, 1, 1, 1)] // pions de l'autre joueur
        [InlineData(Species.Vampires, 0, 0, 1, 1, 0)]   // aucun pion
        [InlineData(Species.Vampires, 0, 0, 1, 1, 5)]   // plus de pions que la case n'en a
        [InlineData(Species.Vampires, 0, 0, 2, 0, 1)]   // case non adjacente
        [InlineData(Species.Vampires, 0, 0, 0, 0, 1)]   // même case
        public void Move_triche_sans_toucher_au_plateau(Species joueur, int x, int y, int dx, int dy, int nb)
        {
            Grille g = Carte(V4_W2);
            // Snapshot of every cell so the check below can show the refused move changed nothing.
            var avant = g.Cells.Cast<Grille.Cell>().Select(c => (c.Content, c.Occurrences)).ToArray();
            CheatException cheat = Assert.Throws<CheatException>(() =>
                g.Move(joueur, new Coord((byte)x, (byte)y), new Coord((byte)dx, (byte)dy), (byte)nb));
            Assert.Equal(joueur, cheat.Tricheur);
            Assert.Equal(avant, g.Cells.Cast<Grille.Cell>().Select(c => (c.Content, c.Occurrences)).ToArray());
            Assert.Empty(g.UpdatedCells);
            Assert.Equal(4, g.VampiresCount);
            Assert.Equal(2, g.WerewolvesCount);
        }

        #endregion
    }
}

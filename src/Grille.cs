/*
 * Holds the game board and its rules: a column-by-row array of cells, each holding a count of one
 * species, plus per-species totals that raise PropertyChanged when they change. A map is built
 * either from dimensions plus SetHome calls or by Open from an XML file. Moves come in through
 * Move, which shifts part of one stack to an adjacent cell, or Attack, which throws every adjacent
 * stack of a player onto one cell. Both record the cells they touch in a set that callers read
 * through UpdatedCells and clear with ResetUpdates. When the target holds another species,
 * ExecuteAttack either settles a clear win directly or hands over to BatailleAléatoire for a
 * random outcome, and rule breaks raise CheatException naming the player.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;

namespace VampiresVSWerewolves
{
    public class Grille : INotifyPropertyChanged
    {
        /// <summary>
        /// Against humans the attackers win outright when at least this many times as numerous,
        /// that is when they are at least as many.
        /// </summary>
        public const double TIMES_NUMEROUS_HUMANS = 1.0;
        /// <summary>
        /// Against vampires or werewolves a sure win needs at least one and a half times the
        /// defenders, e.g. 6 against 4.
        /// </summary>
        public const double TIMES_NUMEROUS_MONSTERS = 3.0 / 2.0;

        /// <summary>
        /// Board position with X the column and Y the row, stored as bytes to match the byte row
        /// and column counts; struct equality compares X and Y, which lets the update set merge
        /// duplicates.
        /// </summary>
        public struct Coord
        {
            public byte X;
            public byte Y;

            public Coord(byte x, byte y)
            {
                X = x;
                Y = y;
            }

            public override string ToString()
            {
                // Prints e.g. {3;4}; the doubled braces are literal braces in the format string.
                return string.Format("{{{0};{1}}}", X, Y);
            }
        }

        public enum Species : byte
        {
            None,
            Humans,
            Vampires,
            WereWolves
        }

        /// <summary>
        /// One board square: a type set by SetHome, and a stack of Occurrences individuals of the
        /// species in Content.
        /// </summary>
        public class Cell
        {
            public enum CellType : byte
            {
                Regular,
                HumansHome,
                WereWolvesHome,
                VampiresHome
            }

            public CellType Type { get; private set; }
            private byte _Occurrences;

            /// <summary>
            /// Setting the count to 0 also clears Content, so IsEmpty holds for every emptied cell
            /// without callers resetting the species themselves.
            /// </summary>
            public byte Occurrences
            {
                get { return _Occurrences; }
                set {
                    _Occurrences = value;
                    if (value == 0)
                        Content = Species.None;
                }
            }
            public Species Content;

            public bool IsHumansHome { get { return Type == CellType.HumansHome; } }
            public bool IsVampiresHome { get { return Type == CellType.VampiresHome; } }
            public bool IsWereWolvesHome { get { return Type == CellType.WereWolvesHome; } }
            public bool IsEmpty { get { return Content == Species.None; } }

            public Cell()
            {
                Type = CellType.Regular;
                _Occurrences = 0;
                Content = Species.None;
            }

            public void SetType(CellType type)
            {
                Type = type;
            }
        }

        /// <summary>
        /// Per-species totals; each setter raises PropertyChanged under its own name only when the
        /// value really changes.
        /// </summary>
        private int _VampiresCount;
        public int VampiresCount
        {
            get { return _VampiresCount; }
            private set
            {
                if (value != _VampiresCount)
                {
                    _VampiresCount = value;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("VampiresCount"));
                }
            }
        }

        private int _WerewolvesCount;
        public int WerewolvesCount
        {
            get { return _WerewolvesCount; }
            private set
            {
                if (value != _WerewolvesCount)
                {
                    _WerewolvesCount = value;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("WerewolvesCount"));
                }
            }
        }

        private int _HumansCount;
        public int HumansCount
        {
            get { return _HumansCount; }
            private set
            {
                if (value != _HumansCount)
                {
                    _HumansCount = value;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("HumansCount"));
                }
            }
        }

        /// <summary>
        /// Computed on each read, so it has no setter that could notify; SetHome and
        /// BatailleAléatoire raise its change event themselves.
        /// </summary>
        public int TotalCount { get { return HumansCount + VampiresCount + WerewolvesCount; } }

        public Coord VampiresHomeCoordinates { get; private set; }
        public Coord WerewolvesHomeCoordinates { get; private set; }

        /// <summary>
        /// Every humans' home added since the grid was built or opened, in the order added.
        /// </summary>
        private List<Coord> coordonnéesHumansHomes;
        private Coord[] tabHumansHome = null;
        /// <summary>
        /// The array is cached and rebuilt only after SetHome adds a humans' home or Open loads a
        /// map, either of which drops the cache.
        /// </summary>
        public Coord[] HumansHomesCoordinates
        {
            get
            {
                if (tabHumansHome == null)
                    tabHumansHome = coordonnéesHumansHomes.ToArray();
                return tabHumansHome;
            }
        }

        /// <summary>
        /// Coordinates touched by Move and Attack since the last ResetUpdates; being a set, a cell
        /// touched twice appears once.
        /// </summary>
        private HashSet<Coord> _updates = new HashSet<Coord>();
        public Coord[] UpdatedCells
        {
            get
            {
                // Returns a new array on each read, so callers may keep it while the set goes on
                // changing.
                return _updates.ToArray();
            }
        }


        /// <summary>
        /// Indexed [column, row], i.e. Cells[x, y], with x below ColumnsCount and y below
        /// RowsCount.
        /// </summary>
        public Cell[,] Cells { get; private set; }

        public byte RowsCount { get; private set; }
        public byte ColumnsCount { get; private set; }

        internal Grille()
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("TotalCount"));

        }

        public Grille(byte rows, byte cols) : this()
        {
            // The array is column-first to match the Cells[x, y] indexing used everywhere else;
            // every cell starts Regular and empty.
            Cells = new Cell[cols, rows];
            for (int i = 0; i < cols; ++i)
                for (int j = 0; j < rows; ++j)
                    Cells[i, j] = new Cell();
            RowsCount = rows;
            ColumnsCount = cols;
            coordonnéesHumansHomes = new List<Coord>();
        }

        /// <summary>
        /// Marks the cell at column x, row y as a home of species s holding nb individuals and adds
        /// nb to that species' total. Calling it again for vampires or werewolves moves the
        /// recorded home to the new cell and adds nb again, while humans' homes pile up in the
        /// list; Species.None throws.
        /// </summary>
        public void SetHome(byte x, byte y, Species s, byte nb)
        {
            switch (s)
            {
                case Species.Humans:
                    Cells[x, y].SetType(Cell.CellType.HumansHome);
                    HumansCount += nb;
                    coordonnéesHumansHomes.Add(new Coord(x, y));
                    // Drops the cached array so HumansHomesCoordinates rebuilds it with the new
                    // home.
                    tabHumansHome = null;
                    break;
                case Species.Vampires:
                    Cells[x, y].SetType(Cell.CellType.VampiresHome);
                    VampiresCount += nb;
                    VampiresHomeCoordinates = new Coord(x, y);
                    break;
                case Species.WereWolves:
                    Cells[x, y].SetType(Cell.CellType.WereWolvesHome);
                    WerewolvesCount += nb;
                    WerewolvesHomeCoordinates = new Coord(x, y);
                    break;
                default:
                    throw new Exception("bizarre");
            }
            // The count is set before the species, because the Occurrences setter clears Content
            // when given 0.
            Cells[x, y].Occurrences = nb;
            Cells[x, y].Content = s;
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("TotalCount"));
        }

        /// <summary>
        /// Moves nb of player's individuals from one cell to an adjacent one, diagonals included.
        /// All checks run before any state changes, so a CheatException leaves the board as it was.
        /// </summary>
        public void Move(Species player, Coord from, Coord to, byte nb)
        {
            /* Quelques tests préliminaires */
            Cell src = Cells[from.X, from.Y];
            if (src.Content != player) // Il essaie de déplacer des pièces de l'autre joueur
                throw new CheatException("Le joueur essaie de déplacer des pions de l'autre joueur.", player);
            // nb is a byte, so the first test only catches 0; the second rejects moving more than
            // the stack holds.
            if (nb <= 0 || src.Occurrences < nb) // Il essaie de déplacer un nombre incorrect de pions.
                throw new CheatException("Le joueur essaie de déplacer un nombre incorrect de pions.", player);
            // The bytes are widened to int before subtracting, so going from 0 to 2 gives a
            // distance of 2 rather than wrapping around.
            if (Math.Abs(from.X - to.X) > 1 || Math.Abs(from.Y - to.Y) > 1) //déplacement par bond ou non déplacement
                throw new CheatException("Déplacement vers une case non adjacente.", player);
            if (from.Equals(to))
                throw new CheatException("Déplacement vers la même case.", player);

            // The source loses the moving individuals before the destination is resolved, and the
            // species total is left alone since they only change place.
            Cell dest = Cells[to.X, to.Y];
            src.Occurrences -= nb;
            if (src.Occurrences == 0)
                src.Content = Species.None;
            _updates.Add(from);
            _updates.Add(to);
            // Joining an empty cell or an own stack just adds the individuals; anything else is a
            // fight settled at the destination.
            if (dest.IsEmpty || dest.Content == player) // pas d'attaque, mais un simple déplacement de pions
            {
                dest.Occurrences += nb;
                dest.Content = player;
            }
            else //boum!
            {
                ExecuteAttack(player, to, nb);
            }
        }

        // One generator for all battles, so that battles close in time don't draw the same sequence.
        private static Random rand = new Random();

        /// <summary>
        /// A utiliser en cas de bataille aléatoire uniquement 
        /// </summary>
        /// <param name="attaquants">Déclencheurs de la bataille</param>
        /// <param name="attaqués">Autres participants de la bataille dont le montre est à son lieu de naissance</param>
        private void BatailleAléatoire(Species attaquants, Species attaqués, byte nbAttaquants, byte nbAttaqués, Coord lieu)
        {
            // Humans never attack, and a battle needs an attacking species.
            if (attaquants == Species.None || attaquants == Species.Humans)
                throw new ArgumentException("Impossible d'avoir des attaquants de ce type là");
            // Refuses odds that ExecuteAttack settles without chance, e.g. 5 vampires against 5
            // humans or 6 against 4 werewolves.
            if ((attaqués == Species.Humans && (nbAttaquants >= TIMES_NUMEROUS_HUMANS * nbAttaqués)) || (attaqués != Species.Humans && (nbAttaquants >= TIMES_NUMEROUS_MONSTERS * nbAttaqués)))
                throw new ArgumentException("Ce ne devrait pas être une bataille aléatoire");
            double probabilitéPerte = 0.0;
            // Chance that the attackers win, and that each survivor of the winning side dies.
            // Against humans it is attackers/defenders, e.g. 3 against 5 gives 0.6; against
            // monsters it is two thirds of the ratio, e.g. 4 against 4 gives about 0.67.
            if (attaqués == Species.Humans)
                probabilitéPerte = (double)nbAttaquants / nbAttaqués;
            else
                probabilitéPerte = (2.0 / 3.0) * nbAttaquants / nbAttaqués;

            Species espèceGagnante = Species.None, espèceBattue = Species.None;
            byte nbGagnant = 0, nbBattu = 0;

            // The attackers win when the draw falls below that chance, and the whole losing side is
            // removed from its total.
            if (rand.NextDouble() < probabilitéPerte)
            {
                espèceGagnante = attaquants;
                nbGagnant = nbAttaquants;
                espèceBattue = attaqués;
                nbBattu = nbAttaqués;
            }
            else
            {
                espèceGagnante = attaqués;
                nbGagnant = nbAttaqués;
                espèceBattue = attaquants;
                nbBattu = nbAttaquants;
            }

            // Example: 3 vampires against 5 humans lose with chance 0.4; in that case all 3 leave
            // VampiresCount and the 5 humans keep the cell.
            switch (espèceBattue)
            {
                case Species.Vampires:
                    VampiresCount -= nbBattu;
                    break;
                case Species.WereWolves:
                    WerewolvesCount -= nbBattu;
                    break;
                case Species.Humans:
                    HumansCount -= nbBattu;
                    break;
                default:
                    throw new InvalidOperationException("type d'attaqués incorrect");
            }
            // The winners take the cell at full strength before casualties; when attackers beat
            // humans, the humans are removed rather than converted.
            Cells[lieu.X, lieu.Y].Content = espèceGagnante;
            Cells[lieu.X, lieu.Y].Occurrences = nbGagnant;
            // Each winner dies independently with the same chance, e.g. 3 winning vampires at 0.6
            // keep 1.2 on average; the count can fall to 0, and the Occurrences setter then clears
            // the species.
            for (int i = 0; i < nbGagnant; ++i)
                if (rand.NextDouble() < probabilitéPerte)
                    --Cells[lieu.X, lieu.Y].Occurrences;
            // Takes the winners' casualties, nbGagnant minus the survivors, off their species
            // total.
            switch (espèceGagnante)
            {
                case Species.Vampires:
                    VampiresCount -= nbGagnant - Cells[lieu.X, lieu.Y].Occurrences;
                    break;
                case Species.WereWolves:
                    WerewolvesCount -= nbGagnant - Cells[lieu.X, lieu.Y].Occurrences;
                    break;
                case Species.Humans:
                    HumansCount -= nbGagnant - Cells[lieu.X, lieu.Y].Occurrences;
                    break;
                default:
                    throw new InvalidOperationException("type d'attaquants incorrect");
            }

            //notify de la fonction appelante
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("TotalCount"));
        }

        /// <summary>
        /// Settles a fight at to between nb attackers of player and the other species standing
        /// there; Move and Attack have already taken the attackers off their source cells and call
        /// this only when the target holds another species.
        /// </summary>
        private void ExecuteAttack(Species player, Coord to, byte nb)
        {
            Cell dest = Cells[to.X, to.Y];
            switch (dest.Content)
            {
                /* Execution attaque humains */
                case Species.Humans:
                    // A win over humans converts them: e.g. 4 vampires on 3 humans leave 7
                    // vampires on the cell, with 3 moved from HumansCount to VampiresCount.
                    if (nb >= TIMES_NUMEROUS_HUMANS * dest.Occurrences)
                    {
                        HumansCount -= dest.Occurrences;
                        switch (player)
                        {
                            case Species.Vampires: VampiresCount += dest.Occurrences; break;
                            case Species.WereWolves: WerewolvesCount += dest.Occurrences; break;
                            default: throw new InvalidOperationException("Mauvais joueur!");
                        }
                        dest.Content = player;
                        // Adds to the current count, which still holds the humans' number because
                        // only Content changed.
                        dest.Occurrences += nb;
                    }
                    else // bataille aléatoire
                        BatailleAléatoire(player, dest.Content, nb, dest.Occurrences, to);
                    break;
                /* Attaque contre les vampires */
                case Species.Vampires:
                    // Beaten monsters are removed, not converted, so the cell holds just the
                    // attackers, e.g. 6 vampires beating 4 werewolves leave 6.
                    if (nb >= TIMES_NUMEROUS_MONSTERS * dest.Occurrences)
                    {
                        VampiresCount -= dest.Occurrences;
                        dest.Content = player;
                        dest.Occurrences = nb;
                    }
                    else // bataille aléatoire
                        BatailleAléatoire(player, dest.Content, nb, dest.Occurrences, to);
                    break;

                case Species.WereWolves:
                    if (nb >= TIMES_NUMEROUS_MONSTERS * dest.Occurrences)
                    {
                        WerewolvesCount -= dest.Occurrences;
                        dest.Content = player;
                        dest.Occurrences = nb;
                    }
                    else // bataille aléatoire
                        BatailleAléatoire(player, dest.Content, nb, dest.Occurrences, to);
                    break;

                default:
                    throw new InvalidOperationException("bizarre, mauvaise type d'attaquants!");
            }
        }

        /// <summary>
        /// Callers clear the set after reading UpdatedCells; without that, the next read also lists
        /// earlier moves.
        /// </summary>
        public void ResetUpdates()
        {
            _updates.Clear();
        }

        /// <summary>
        /// Gathers every stack of player in the 3x3 block around target, the target cell itself
        /// included, and throws them all onto target; neighbours past the board edge are skipped.
        /// </summary>
        public void Attack(Species player, Coord target)
        {
            byte nbAttaquants = 0;
            for (int i = -1; i <= 1; ++i)
                for (int j = -1; j <= 1; ++j)
                    if (target.Y + i >= 0 && target.Y + i < RowsCount && target.X + j >= 0 && target.X + j < ColumnsCount)
                        if (Cells[target.X + j, target.Y + i].Content == player)
                        {
                            nbAttaquants += Cells[target.X + j, target.Y + i].Occurrences;
                            // Each gathered cell is emptied and marked as updated; species totals
                            // stay the same since these individuals only move.
                            Cells[target.X + j, target.Y + i].Content = Species.None;
                            Cells[target.X + j, target.Y + i].Occurrences = 0;
                            _updates.Add(new Coord((byte)(target.X + j), (byte)(target.Y + i)));
                        }
            // No stack of player touches target, so nothing would move.
            if (nbAttaquants == 0)
                throw new CheatException("Déplacement de 0 individu!", player);
            _updates.Add(target);
            // If target held player's own stack, it was gathered and emptied above and is refilled
            // here with the full sum.
            if (Cells[target.X, target.Y].IsEmpty || Cells[target.X, target.Y].Content == player) //pas d'attaque
            {
                Cells[target.X, target.Y].Occurrences += nbAttaquants;
                Cells[target.X, target.Y].Content = player;
            }
            else //boum!
            {
                ExecuteAttack(player, target, nbAttaquants);
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;

        /// <param name="filename">Opens the grid file, otherwise throws an exception</param>
        public void Open(string filename)
        {
            if (!File.Exists(filename))
                throw new IOException("Le fichier spécifié n'existe pas!");

            // Setting XmlResolver to null keeps the reader from loading outside resources, such as
            // a DTD, that the file refers to.
            XmlTextReader textReader = new XmlTextReader(filename);
            textReader.XmlResolver = null;
            textReader.WhitespaceHandling = WhitespaceHandling.None;
            // With whitespace skipped, the first read lands on the leading node, normally the XML
            // declaration, and the second must reach the root Map element.
            textReader.Read();
            textReader.Read();
            if (textReader.NodeType != XmlNodeType.Element || textReader.Name != "Map")
                throw new IOException("Fichier map non valide");
            byte lignes = 0, colonnes = 0;
            // Only Rows and Columns may appear on Map; a missing one leaves that dimension at 0,
            // and byte.Parse throws on anything that is not a number from 0 to 255.
            while (textReader.MoveToNextAttribute())
                switch (textReader.Name)
                {
                    case "Rows": lignes = byte.Parse(textReader.Value); break;
                    case "Columns": colonnes = byte.Parse(textReader.Value); break;
                    default: throw new IOException("Fichier map non valide");
                }
            // From here the previous map is thrown away: cells, humans' homes, cached array and
            // the three totals are all reset before the children are read.
            Cells = new Cell[colonnes, lignes];
            coordonnéesHumansHomes = new List<Coord>();
            tabHumansHome = null;
            HumansCount = VampiresCount = WerewolvesCount = 0;
            for (int i = 0; i < colonnes; ++i)
                for (int j = 0; j < lignes; ++j)
                    Cells[i, j] = new Cell();
            RowsCount = lignes;
            ColumnsCount = colonnes;

            bool vamphome = false, wolfhome = false;

            // Reads child elements until the first end tag; each element's name picks the species,
            // and its X, Y and Count attributes give position and size.
            while (textReader.Read())
            {
                if (textReader.NodeType == XmlNodeType.EndElement)
                    break;
                string espèce = textReader.Name;
                byte? x = null, y = null, nb = null;
                while (textReader.MoveToNextAttribute())
                    switch (textReader.Name)
                    {
                        case "X": x = byte.Parse(textReader.Value); break;
                        case "Y": y = byte.Parse(textReader.Value); break;
                        case "Count": nb = byte.Parse(textReader.Value); break;
                        default: break;
                    }
                // Elements lacking any of the three attributes, and elements with any other name,
                // are skipped without error.
                if (x != null && y != null && nb != null)
                    switch (espèce)
                    {
                        case "Humans":
                            SetHome((byte)x, (byte)y, Species.Humans, (byte)nb);
                            break;
                        // A second vampires or werewolves home throws, while any number of humans'
                        // homes is accepted.
                        case "Vampires":
                            if (vamphome)
                                throw new Exception("Il y a déjà une maison des vampires");
                            SetHome((byte)x, (byte)y, Species.Vampires, (byte)nb);
                            vamphome = true;
                            break;
                        case "Werewolves":
                            if (wolfhome)
                                throw new Exception("Il y a déjà une maison des vampires");
                            SetHome((byte)x, (byte)y, Species.WereWolves, (byte)nb);
                            wolfhome = true;
                            break;
                        default: break;
                    }
            }
            textReader.Close();
        }

        /// <summary>
        /// Only the stored count changes; the Cells array keeps its size.
        /// </summary>
        public void SetWidth(byte w) { ColumnsCount = w; }
        public void SetHeight(byte h) { RowsCount = h; }
    }
}

// Stand-in pour le programme d'un joueur (chaque équipe écrit le sien) : de quoi jouer une partie
// contre le serveur. Usage : Player HOST PORT NOM. Il déplace à chaque tour tout son plus grand
// groupe d'une case vers les humains les plus proches, ou vers l'ennemi le plus proche s'il n'y a
// plus d'humains.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace VampiresVSWerewolves.Player
{
    public static class Program
    {
        // Par case : [x, y, 0] humains, [x, y, 1] vampires, [x, y, 2] loups garous
        static byte[,,] grille;
        static int homeX, homeY, moi;

        public static void Main(string[] args)
        {
            using TcpClient client = new TcpClient(args[0], int.Parse(args[1]));
            NetworkStream flux = client.GetStream();
            byte[] nom = Encoding.ASCII.GetBytes(args[2]);
            flux.Write(Encoding.ASCII.GetBytes("NME"));
            flux.WriteByte((byte)nom.Length);
            flux.Write(nom);
            try
            {
                while (true)
                {
                    string commande = Encoding.ASCII.GetString(Lire(flux, 3));
                    switch (commande)
                    {
                        case "SET":
                            byte[] dims = Lire(flux, 2);
                            grille = new byte[dims[1], dims[0], 3];
                            break;
                        case "HUM":
                            Lire(flux, 2 * Lire(flux, 1)[0]);
                            break;
                        case "HME":
                            byte[] home = Lire(flux, 2);
                            homeX = home[0];
                            homeY = home[1];
                            break;
                        case "MAP":
                            MettreAJour(flux);
                            // Notre espèce est celle qui occupe notre maison
                            moi = grille[homeX, homeY, 1] > 0 ? 1 : 2;
                            break;
                        case "UPD":
                            MettreAJour(flux);
                            flux.Write(Jouer());
                            break;
                        case "END":
                            break;
                        case "BYE":
                            return;
                        default:
                            throw new IOException("Trame inconnue : " + commande);
                    }
                }
            }
            catch (EndOfStreamException)
            {
                // Le serveur a fermé la connexion
            }
        }

        static byte[] Lire(Stream flux, int n)
        {
            byte[] data = new byte[n];
            flux.ReadExactly(data);
            return data;
        }

        static void MettreAJour(Stream flux)
        {
            byte[] data = Lire(flux, 5 * Lire(flux, 1)[0]);
            for (int i = 0; i < data.Length; i += 5)
                for (int k = 0; k < 3; ++k)
                    grille[data[i], data[i + 1], k] = data[i + 2 + k];
        }

        /// <summary>
        /// Le plus grand groupe avance d'une case (diagonales comprises) vers la case cible la plus
        /// proche : des humains, sinon l'ennemi.
        /// </summary>
        static byte[] Jouer()
        {
            int sx = -1, sy = -1;
            for (int x = 0; x < grille.GetLength(0); ++x)
                for (int y = 0; y < grille.GetLength(1); ++y)
                    if (grille[x, y, moi] > 0 && (sx < 0 || grille[x, y, moi] > grille[sx, sy, moi]))
                    {
                        sx = x;
                        sy = y;
                    }
            (int tx, int ty) = PlusProche(0, sx, sy);
            if (tx < 0)
                (tx, ty) = PlusProche(3 - moi, sx, sy);
            // MOV, un déplacement : x, y, nombre, x et y de destination
            return new byte[] { (byte)'M', (byte)'O', (byte)'V', 1, (byte)sx, (byte)sy, grille[sx, sy, moi],
                (byte)(sx + Math.Sign(tx - sx)), (byte)(sy + Math.Sign(ty - sy)) };
        }

        /// <summary>
        /// La case la plus proche de (sx, sy) qui contient l'espèce donnée, ou (-1, -1) s'il n'y en a
        /// plus.
        /// </summary>
        static (int, int) PlusProche(int espèce, int sx, int sy)
        {
            int tx = -1, ty = -1, distance = int.MaxValue;
            for (int x = 0; x < grille.GetLength(0); ++x)
                for (int y = 0; y < grille.GetLength(1); ++y)
                {
                    int d = Math.Max(Math.Abs(x - sx), Math.Abs(y - sy));
                    if (grille[x, y, espèce] > 0 && d < distance)
                    {
                        distance = d;
                        tx = x;
                        ty = y;
                    }
                }
            return (tx, ty);
        }
    }
}

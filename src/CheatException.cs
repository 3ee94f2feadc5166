/*
 * Exception for a rule-breaking move, carrying in Tricheur the species of the player responsible.
 */
using System;

namespace VampiresVSWerewolves
{
    public class CheatException : Exception
    {
        public Grille.Species Tricheur;

        public CheatException(string message, Grille.Species tricheur) : base(message)
        {
            this.Tricheur = tricheur;
        }
    }
}

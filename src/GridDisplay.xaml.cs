/*
 * Draws a Grille as a square board inside a WPF control, and works out the cell size and centering
 * margins again on every render. The grid comes in through the constructor or SetGrid, and only
 * SetGrid also asks WPF to redraw. OnRender first scales, then paints each cell's background by
 * home type, then a white disk with the count on occupied cells, and last the grid lines on top.
 * Cells are read as grille.Cells[x, y], with x the column and y the row.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Globalization;

namespace VampiresVSWerewolves
{
    /// <summary>
    /// Employé pour afficher la grille de jeu.
    /// </summary>
    public partial class GridDisplay : UserControl
    {
        /// <summary>
        /// Grid being drawn; while it is null, OnRender draws nothing.
        /// </summary>
        private Grille grille;

        /// <summary>
        /// Side of one square cell in pixels, plus the left and top margins that center the board;
        /// MiseALEchelle sets all three on each render.
        /// </summary>
        private int pas = 0, offsetH = 0, offsetV = 0;

        public GridDisplay()
        {
            InitializeComponent();
        }

        public GridDisplay(Grille grille) : this()
        {
            this.grille = grille;
        }

        public void SetGrid(Grille g)
        {
            grille = g;
            // Without this the control keeps showing the previous grid until WPF renders it again
            // for some other reason.
            this.InvalidateVisual();
        }

        private void MiseALEchelle()
        {
            // Takes the smaller of the two per-cell sizes so cells stay square and the whole board
            // fits, e.g. a 600x300 control with 10 columns and 6 rows gives min(300/6, 600/10) =
            // 50.
            pas = Math.Min((int)(ActualHeight / grille.RowsCount), (int)(ActualWidth / grille.ColumnsCount));
            // Splits the leftover space evenly, e.g. (600 - 10*50) / 2 = 50 pixels on the left and
            // none on top in the example above.
            offsetH = Convert.ToInt32((ActualWidth - grille.ColumnsCount * pas) / 2);
            offsetV = Convert.ToInt32((ActualHeight - grille.RowsCount * pas) / 2);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            if (grille == null)
                return;

            MiseALEchelle();
            // A control too small for one pixel per cell gives pas 0; drawing must stop here,
            // since the grid line loops below step by pas and would never end.
            if (pas == 0)
                return;

            Pen penNoir = new Pen(Brushes.Black, 1);

            for (int y = 0; y < grille.RowsCount; ++y)
            {
                for (int x = 0; x < grille.ColumnsCount; ++x)
                {
                    Grille.Cell cell = grille.Cells[x, y];
                    Brush background = null;
                    Brush typeColor = null;
                    switch (cell.Type)
                    {
                        // Homes keep their tint even when empty, while a regular cell is tinted
                        // only while something stands on it.
                        case Grille.Cell.CellType.HumansHome:
                            background = new RadialGradientBrush(Colors.WhiteSmoke, Colors.LightSalmon);
                            break;
                        case Grille.Cell.CellType.VampiresHome:
                            background = new RadialGradientBrush(Colors.WhiteSmoke, Colors.Red);
                            break;
                        case Grille.Cell.CellType.WereWolvesHome:
                            background = new RadialGradientBrush(Colors.WhiteSmoke, Colors.MediumBlue);
                            break;
                        case Grille.Cell.CellType.Regular:
                            if (cell.Occurrences > 0)
                                background = new RadialGradientBrush(Colors.WhiteSmoke, Colors.Black);
                            break;
                        default: break;
                    }

                    if (background != null)
                    {
                        background.Opacity = 0.65;
                        Rect r = new Rect(new Point(offsetH + x * pas, offsetV + y * pas), new Size(pas, pas));
                        drawingContext.DrawRectangle(background, null, r);
                    }
                    if (cell.Occurrences > 0)
                    {
                        // The disk's diameter is 60% of the cell, e.g. pas 50 gives a radius of
                        // 15.
                        int rayon = Convert.ToInt32(0.6 * pas / 2);
                        int posX = offsetH + x * pas + pas / 2;
                        int posY = offsetV + y * pas + pas / 2;
                        drawingContext.DrawEllipse(Brushes.White, penNoir, new Point(posX, posY), rayon, rayon);
                        switch (cell.Content)
                        {
                            case Grille.Species.Humans:
                                typeColor = Brushes.LightSalmon;
                                break;
                            case Grille.Species.Vampires:
                                typeColor = Brushes.Red;
                                break;
                            case Grille.Species.WereWolves:
                                typeColor = Brushes.Blue;
                                break;
                            default: 
                                break;
                        }
                        // Font size is 1.8 times the radius so the number fills most of the disk;
                        // the text is then centered on the disk by subtracting half its measured
                        // width and height.
                        FormattedText txt = new FormattedText(cell.Occurrences.ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), 1.8 * rayon, typeColor);
                        drawingContext.DrawText(txt, new Point(posX - txt.Width / 2, posY - txt.Height / 2));
                    }
                }
            }
            // Runs RowsCount + 1 times, from the top edge to the bottom edge inclusive, and comes
            // after the cells so the lines sit above the tinted backgrounds.
            for (int y = offsetV; y <= grille.RowsCount * pas + offsetV; y += pas)
            {
                drawingContext.DrawLine(penNoir, new Point(offsetH, y), new Point(grille.ColumnsCount * pas + offsetH, y));
            }
            for (int x = offsetH; x <= grille.ColumnsCount * pas + offsetH; x += pas)
            {
                drawingContext.DrawLine(penNoir, new Point(x, offsetV), new Point(x, grille.RowsCount * pas + offsetV));
            }
        }
    }
}

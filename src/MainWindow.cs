/*
 * Hosts a turn-based game server for two species, vampires and werewolves, over TCP, with a WPF
 * window that shows the board, player names and elapsed time. When the window loads it reads the
 * app settings, opens the map into the shared Grille, builds one blinking animation per player and
 * starts a server thread. The server thread loops, one game per pass: it accepts a socket for each
 * slot and runs a name-and-map handshake on it, then runs a game thread and waits for it to finish
 * before reloading the map. The game thread alternates turns, sending each player a UPD of changed
 * cells and applying the ATK or MOV it answers with to the Grille, until a side is wiped out,
 * cheats, fails, or a turn or time cap is reached. The threads share Grille, players, Updates,
 * savePartie and the ON flag, and they reach the UI only through Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Media.Animation;
using Species = VampiresVSWerewolves.Grille.Species;
using Coord = VampiresVSWerewolves.Grille.Coord;

namespace VampiresVSWerewolves
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region Properties 

        /// <summary>
        /// Elapsed time of the current game; the timer adds a second to it on each tick and
        /// RoutinePartie resets it to zero.
        /// </summary>
        private TimeSpan _Durée;
        /// <summary>
        /// The event is raised only when the value actually changes. The setter runs on the timer's
        /// thread-pool thread, not on the UI thread.
        /// </summary>
        public TimeSpan Durée { 
            get { return _Durée; } 
            set {
                if (value != _Durée) {
                    _Durée = value;
                    if (PropertyChanged != null) {
                        PropertyChanged(this, new PropertyChangedEventArgs("Durée"));
                    }
                }
            }
        }

        /// <summary>
        /// The single board read and changed by the handshake, the game and the display; it is
        /// reopened from the "map" setting after each game.
        /// </summary>
        public Grille Grille { get; private set; }

        #endregion

        #region Attributes

        /// <summary>
        /// Indexed by slot, 0 for vampires and 1 for werewolves. The handshake sets a slot back to
        /// null when the client breaks the protocol, and the accept loop then waits for another
        /// client in that slot.
        /// </summary>
        Socket[] players;

        /// <summary>
        /// Counts the turns of both players together, so 100 means 50 moves each with two players.
        /// The "maxcoups" setting must be at least 2.
        /// </summary>
        int MAX_COUPS = int.MaxValue;

        /// <summary>
        /// Read from "players" and limited to 1 or 2. With 1, coup % 1 is always 0, so the lone
        /// client always plays the vampires.
        /// </summary>
        int NB_PLAYERS = 1;

        /// <summary>
        /// One storyboard per player, pulsing the opacity of the element named pb1 or pb2 to show
        /// whose turn it is.
        /// </summary>
        Storyboard[] Storyboards;
        

        /// <summary>
        /// Ticks every 1000 ms to advance Durée. It runs only during a game and is paused while a
        /// time-out dialog is open.
        /// </summary>
        System.Timers.Timer Timer = new System.Timers.Timer(1000);

        /// <summary>
        /// Maps a player index to the species passed to Attack and Move and named in the dialogs.
        /// </summary>
        Species[] Espèces = { Species.Vampires, Species.WereWolves };

        // We need to save the partie
        StreamWriter savePartie = null;

        // Objet lock
        volatile object locker = new object();

        /// <summary>
        /// Runs RoutineServer; it is aborted when the window closes.
        /// </summary>
        private Thread server;

        /// <summary>
        /// Built from the "ip" and "port" settings; the port is also shown in the window and dialog
        /// titles.
        /// </summary>
        private IPEndPoint ipep;

        /// <summary>
        /// Created on the server thread and stopped on closing, which makes a blocked AcceptSocket
        /// throw so the server thread returns.
        /// </summary>
        private TcpListener listener;

        // Les maj à venir
        HashSet<Coord>[] Updates;

        // Time out pour un coup
        TimeSpan duréeCoupMax = TimeSpan.MaxValue;

        // La durée maximale de la partie
        TimeSpan duréePartieMax = TimeSpan.MaxValue;

        /// <summary>
        /// Prefix for every MessageBox title; the port is appended on load, giving for example
        /// "VvsW 5555".
        /// </summary>
        string _dlgBoxTitle = "VvsW ";

        /// <summary>
        /// Cleared first on closing; every polling loop checks it and returns at once, so no thread
        /// waits on a socket after shutdown starts.
        /// </summary>
        bool ON = true;

        #endregion

        /// <summary>
        /// The config, the map and the server thread wait for the Loaded event, so they start only
        /// after InitializeComponent has created the named elements that they use.
        /// </summary>
        public MainWindow()
        {
            this.Grille = new Grille();
            this.InitializeComponent();
            this.Closing += MainWindow_Closing;
            this.Loaded += MainWindow_Loaded;

            Timer.Elapsed += Timer_Elapsed;
        }

        /// <summary>
        /// Runs on a thread-pool thread; the Durée setter takes care of the change notification.
        /// </summary>
        void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Durée = Durée.Add(TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// Runs once: settings, then the map, then the animations, the log header and the Updates
        /// sets, and the server thread last, because the thread reads all of these.
        /// </summary>
        void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            string value;

            // Les paramètres de la configuration
            try {
                // When "trace" is true, the Debug output goes to a new file named trace_ plus the
                // local start time. Boolean.Parse accepts only true or false, ignoring case; any
                // other value ends up in the "Mauvaise config" exception.
                value = ConfigurationManager.AppSettings["trace"];
                if (value != null && Boolean.Parse(value)) {
                     Debug.Listeners.Clear() ; 
                     Debug.AutoFlush = true;
                     Debug.Listeners.Add(new TextWriterTraceListener(String.Format("trace_{0}.txt", DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss")))); 
                }

                // When "save" is true, the first game is logged to partie_ plus the start time.
                // AutoFlush keeps the file up to date if the process stops suddenly.
                value = ConfigurationManager.AppSettings["save"];
                if (value != null && Boolean.Parse(value)) {
                    savePartie = new StreamWriter(String.Format("partie_{0}.txt", DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss")));
                    savePartie.AutoFlush = true;
                }

                // Both keys are required. A missing or malformed one makes a Parse call throw,
                // which the catch below wraps.
                ipep = new IPEndPoint(IPAddress.Parse(ConfigurationManager.AppSettings["ip"]), int.Parse(ConfigurationManager.AppSettings["port"]));
                Title = Title + " (" + ipep.Port.ToString() + ")";
                _dlgBoxTitle += ipep.Port.ToString();

                // An absent key keeps the default of one player.
                value = ConfigurationManager.AppSettings["players"];
                if (value != null) { 
                    NB_PLAYERS = int.Parse(value);
                    if (NB_PLAYERS < 1 || NB_PLAYERS > 2) {
                        throw new Exception("Nombre de joueurs incorrect");
                    }
                }

                value = ConfigurationManager.AppSettings["maxcoups"];
                if (value != null) {
                    MAX_COUPS = int.Parse(value);
                    if (MAX_COUPS < 2) {
                        throw new Exception("Nombre de coups incorrect");
                    }
                }

                // Per-turn limit in seconds, for example "2.5" gives 2.5 s; Double.Parse uses the
                // current culture's decimal separator. Without the key, duréeCoupMax stays at
                // TimeSpan.MaxValue and a turn never times out.
                value = ConfigurationManager.AppSettings["delai"];
                if (value != null) {
                    duréeCoupMax = TimeSpan.FromSeconds(Double.Parse(value));
                }

                // Game length in TimeSpan text form, for example "00:10:00" for ten minutes;
                // without the key, duréePartieMax stays at TimeSpan.MaxValue.
                value = ConfigurationManager.AppSettings["duree"];
                if (value != null) {
                    duréePartieMax = TimeSpan.Parse(value);
                }
                
            }
            catch (Exception ex) {
                // Any setting error surfaces as one exception that keeps the cause as its inner
                // exception.
                throw new Exception("Mauvaise config", ex);
            }
            
            // La grille
            string path = ConfigurationManager.AppSettings["map"];
            // If the map fails to open, the window closes; the Closing handler then shuts the
            // application down before any thread is started.
            try {
                this.Grille.Open(path);
            }
            catch (Exception) {
                this.Close();
                return;
            }

            // Hands the board to the display control, which is redrawn after each move and after
            // each reload.
            GrilleDisplay.SetGrid(this.Grille);

            // Les animations
            Storyboards = new Storyboard[NB_PLAYERS];
            // Keyframes: opacity 1 at 0 s, 0.3 at 1.5 s, back to 1 at 2.5 s, then held until 3.5
            // s; RepeatBehavior.Forever repeats this cycle until the game stops it.
            for (int i = 0; i < NB_PLAYERS; i++) {
                Storyboards[i] = new Storyboard();
                Storyboards[i].RepeatBehavior = RepeatBehavior.Forever;

                DoubleAnimationUsingKeyFrames ani = new DoubleAnimationUsingKeyFrames();
                ani.Duration = TimeSpan.FromSeconds(3.5);
                ani.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0))));
                ani.KeyFrames.Add(new LinearDoubleKeyFrame(0.3, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.5))));
                ani.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.5))));
                ani.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3.5))));

                Storyboard.SetTargetName(ani, "pb" + (i+1));
                Storyboard.SetTargetProperty(ani, new PropertyPath(OpacityProperty));
                Storyboards[i].Children.Add(ani);
            }

            // The header for the first game is written here; for each later game, RoutineServer
            // opens a new file and writes the same header.
            if (savePartie != null) {
                savePartie.WriteLine("# Configuration du serveur");
                savePartie.WriteLine("# Merci de mettre à jour le fichir de config avec ces paramètres");
                savePartie.WriteLine("# Carte = {0}", path);
                savePartie.WriteLine("# Coups = {0}", MAX_COUPS);
                savePartie.WriteLine("# Nb joueurs = {0}", NB_PLAYERS);
            }

            // Each set holds the cells changed by that player's last action. They start empty, so
            // the first UPD a player gets carries a count of 0.
            Updates = new HashSet<Coord>[NB_PLAYERS];
            for (int i = 0; i < Updates.Length; i++) {
                Updates[i] = new HashSet<Coord>();
            }

            // Démarre le thread pour la connection des joueurs
            server = new Thread(new ThreadStart(RoutineServer));
            // Named so the thread can be told apart in a debugger.
            server.Name = "Thread server";
            server.Start();
            
        }

        void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Set before the listener stops so that any handshake or turn still polling exits
            // instead of reading a closed socket.
            ON = false;
           
            if (listener != null) {
                listener.Stop();
            }

            if (server != null) {
                // RoutineServer catches ThreadAbortException around AcceptSocket, stops the
                // listener and returns.
                server.Abort();
            }

            if (savePartie != null) {
                savePartie.Dispose();
            }

            // Ends the application even if game or handshake threads are still running.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Le routine du thread server
        /// </summary>
        private void RoutineServer()
        {
            // The backlog passed to Start equals the player count, so at most that many clients
            // queue while a handshake runs.
            listener = new TcpListener(ipep);
            
            listener.Start(NB_PLAYERS);

            // Set after each game; on the next game's first accept it makes a new log file replace
            // the old one.
            bool save = false;

            // Each pass fills every slot, plays one game, then reloads the map; the loop ends only
            // when accepting fails.
            while (true) {

                // Les sockets des joeurs
                players = new Socket[NB_PLAYERS];

                // On accepte les connexions des joueurs
                // L'un controle les vampires et l'autre les loup-garous
                for (int i = 0; i < NB_PLAYERS; i++) {
                    // AcceptSocket blocks; a listener stopped on closing makes it throw
                    // SocketException, and an abort throws ThreadAbortException, and both end the
                    // thread.
                    Socket s = null;
                    try {
                        s = listener.AcceptSocket();
                    }
                    catch (ThreadAbortException) {
                        listener.Stop();
                        return;
                    }
                    catch (SocketException) {
                        listener.Stop();
                        return;
                    }

                    // Runs on the first accept after a finished game, so each game gets its own
                    // file with the header before any PLAYER line is written.
                    if (save && savePartie != null) {
                        // On sauvegarde le fichier de partie, une fois par partie et avec l'entête
                        savePartie.Dispose();
                        savePartie = new StreamWriter(String.Format("partie_{0}.txt", DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss")));
                        savePartie.AutoFlush = true;
                        savePartie.WriteLine("# Configuration du serveur");
                        savePartie.WriteLine("# Merci de mettre à jour le fichir de config avec ces paramètres");
                        savePartie.WriteLine("# Carte = {0}", ConfigurationManager.AppSettings["map"]);
                        savePartie.WriteLine("# Coups = {0}", MAX_COUPS);
                        savePartie.WriteLine("# Nb joueurs = {0}", NB_PLAYERS);
                        save = false;
                    }

                    // La connexion du serveur au client est faite
                    players[i] = s;

                    // On lance la négociation
                    // On passe les paramètres à la routine:
                    // 0 = socket
                    // 1 = humain ou loup-garou
                    // 2 = indice joueur
                    Thread t = new Thread(RoutineInitialisationPlayer);
                    // Slots are shown from 1, so slot 0 becomes "player 1".
                    t.Name = "Initialisation du player " + (i + 1);
                    Species specie = Species.None;

                    // Slot order decides the species: the first client to connect is always the
                    // vampires.
                    if (i == 0) {
                        specie = Species.Vampires;
                    }
                    else {
                        specie = Species.WereWolves;
                    }

                    // The argument array holds the socket, the species and the slot index, in the
                    // order the routine unpacks them. The Join that follows makes the handshakes
                    // run one at a time, and a client's map is sent before the next client is
                    // accepted.
                    t.Start(new Object[] { s, specie, i });

                    // On attend la fin de l'initialisation du joueur
                    t.Join();

                    // Si le client n'a pas suivi le protocole, on attend un autre joueur à cette place
                    if (players[i] == null) {
                        // Undoing the increment makes the loop refill the same slot, since the
                        // handshake set it to null.
                        i--;
                    }

                }

                // On lance le thread qui gère l'aspect partie
                Thread routinePartie = new Thread(RoutinePartie);
                // The server thread joins this thread, so it accepts no new clients until the game
                // has ended and its sockets are closed.
                routinePartie.Name = "Thread controle partie";
                routinePartie.Start();

                routinePartie.Join();       // Attend que la partie soit terminée sans erreur ou l'un des participants quitte

                save = true;

                // La partie suivante repart de la carte
                Grille.Open(ConfigurationManager.AppSettings["map"]);
                // Redraws the reloaded board on the UI thread; Invoke waits until the redraw
                // request has been made.
                GrilleDisplay.Dispatcher.Invoke(new Action(() => GrilleDisplay.InvalidateVisual()), null);
            }
        }

        /// <summary>
        /// Routine pour la négociation initiale avec le client.
        /// </summary>
        private void RoutineInitialisationPlayer(Object parameters)
        {
            Socket socket = (Socket)(((Object[])parameters)[0]);
            Species espèce = (Species)(((Object[])parameters)[1]);
            int indicePlayer = (int)(((Object[])parameters)[2]);

            // Le 1er proto
            byte[] data = new byte[1024];
            // The name frame is "NME", one length byte and that many ASCII bytes. For example N,
            // M, E, 4 and four letters give a four-character name; the wait polls every 100 ms
            // until the 4 header bytes have arrived.
            int quantity = 0;
          
            #region NME { longueur name } données

            // En attendant d'avoir le nom
            while (socket.Available < 4 && ON) {
                Thread.Sleep(100);
            }

            if (!ON) {
                return;
            }

            // On le reçoit
            quantity = socket.Receive(data, 4, SocketFlags.Partial);
            // The opcode is checked before the length byte in data[3] is used; any other 3 bytes
            // reject the client.
            if (Encoding.ASCII.GetString(data, 0, 3) == "NME") {
                // On met à jour l'IHM
                while (socket.Available < data[3] && ON) {
                    // Waits for the whole name so that a single Receive gets all of it; the length
                    // is at most 255, so it fits the 1024-byte buffer.
                    Thread.Sleep(100);
                }

                if (!ON) {
                    return;
                }

                // data[3] is read as the argument before the receive overwrites the header with
                // the name bytes.
                quantity = socket.Receive(data, data[3], SocketFlags.Partial);
                string name = Encoding.ASCII.GetString(data, 0, quantity);

                // Labels belong to the UI thread, hence the Dispatcher call; slot 0 writes
                // Player1Name and slot 1 writes Player2Name.
                if (indicePlayer == 0) {
                    Player1Name.Dispatcher.Invoke(new Action(() => Player1Name.Content = name), null);
                }
                else {
                    Player2Name.Dispatcher.Invoke(new Action(() => Player2Name.Content = name), null);
                }

                if (savePartie != null) {
                    // Logged as "PLAYER slot name", for example "PLAYER 0" followed by the name.
                    savePartie.WriteLine("PLAYER {0} {1}", indicePlayer, name);
                }
            }
            else {
                // Erreur de protocole, attendu: NME : on ferme ce client et sa place reste libre
                players[indicePlayer] = null;
                // The socket is closed and the slot stays null, which tells the accept loop to
                // take a new client.
                socket.Close();
                return;
            }

            #endregion

            // SET, HUM and HME are built into one buffer and sent together; MAP follows in a
            // second send.
            List<byte> lBuilder = new List<byte>();

            #region SET { nb lig (uchar) } { nb col (uchar) }

            lBuilder.AddRange(Encoding.ASCII.GetBytes("SET"));
            // The row and column counts go out as single bytes, rows first.
            lBuilder.Add(Grille.RowsCount);
            lBuilder.Add(Grille.ColumnsCount);

            #endregion

            #region HUM { n ( uchar ) } { pos x ( uchar ) } { pos y ( uchar ) }...
            lBuilder.AddRange(Encoding.ASCII.GetBytes("HUM"));
            Coord[] coords = Grille.HumansHomesCoordinates;
            // Count byte, then X and Y for each human home; the count is cast to a byte.
            lBuilder.Add((byte)coords.Length);
            foreach(Coord c in coords){
                lBuilder.Add(c.X);
                lBuilder.Add(c.Y);
            }

            #endregion

            #region HME { pos x ( uchar ) } { pos y ( uchar ) }
            lBuilder.AddRange(Encoding.ASCII.GetBytes("HME"));
            Coord coord;
            // Each client receives only its own species' home cell.
            if (espèce == Species.Vampires) {
                coord = Grille.VampiresHomeCoordinates;
            }
            else {
                coord = Grille.WerewolvesHomeCoordinates;
            }
            lBuilder.Add(coord.X);
            lBuilder.Add(coord.Y);
            #endregion

            #region MAP { n ( uchar ) } { pos x ( uchar ) } { pos y ( uchar ) } { type 1 } { nb pop 1 } { type 2 } { nb pop 2 }...

            // On envoit
            socket.Send(lBuilder.ToArray());
            // The buffer is reused for the MAP frame.
            lBuilder.Clear();

            // On teste d'abord avec le cas simple
            lBuilder.AddRange(Encoding.ASCII.GetBytes("MAP"));

            // On met 0 pour l'instant en attendant d'avoir comptabilisé
            lBuilder.Add(0);

            // Columns are walked in the outer loop and rows in the inner one. Each occupied cell
            // adds 5 bytes: x, y, then humans, vampires and werewolves, and only the one matching
            // Content is non-zero. The count byte at index 3 is then patched: with 2 occupied
            // cells the frame is 3 + 1 + 10 = 14 bytes and (14 - 4) / 5 = 2.
            for (int i = 0; i < Grille.ColumnsCount; i++) {
                for (int j = 0; j < Grille.RowsCount; j++) {
                    if (Grille.Cells[i, j].Occurrences > 0) {
                        lBuilder.Add((byte)i);
                        lBuilder.Add((byte)j);
                        if (Grille.Cells[i, j].Content == Species.Humans) {
                            lBuilder.Add(Grille.Cells[i, j].Occurrences);
                        }
                        else {
                            lBuilder.Add(0);
                        }
                        if (Grille.Cells[i, j].Content == Species.Vampires) {
                            lBuilder.Add(Grille.Cells[i, j].Occurrences);
                        }
                        else {
                            lBuilder.Add(0);
                        }
                        if (Grille.Cells[i, j].Content == Species.WereWolves) {
                            lBuilder.Add(Grille.Cells[i, j].Occurrences);
                        }
                        else {
                            lBuilder.Add(0);
                        }
                    }
                }
            }

            // On calcule le nombre de blocs
            lBuilder[3] = (byte)((lBuilder.Count - 4) / 5);

            #endregion

            // On envoit
            socket.Send(lBuilder.ToArray());
            // This routine returns after the MAP send; the server thread, which joined it, moves
            // on to the next slot.
            lBuilder.Clear();

            // Connexion terminée
        }

        /// <summary>
        /// Routine qui s'occupe d'une partie
        /// </summary>
        private void RoutinePartie()
        {
            // One buffer is reused for every frame in the game; each Receive writes from index 0.
            byte[] data = new byte[1024];

            List<byte> lBuilder = new List<byte>();

            // Marks the start of the moves in the log; PLY lines follow, one per turn.
            if (savePartie != null) {
                savePartie.WriteLine("BEGIN");
            }

            // Valeur de retour de la partie
            Species vainqueur = Species.None;

            // Bloc de déplacement
            Dictionary<Coord, int> dep = new Dictionary<Coord, int>();

            // La durée de la partie repart de zéro
            Durée = TimeSpan.Zero;
            // Durée was reset just above, so it counts only this game's time.
            Timer.Start();

            // Les échanges de la routine
            int coup;
            // player alternates 0, 1, 0, 1 with two players. When the loop ends by breaking, coup
            // stays at the last turn played, which the final count relies on.
            for (coup = 0; coup < MAX_COUPS; coup++) {
                int player = coup % NB_PLAYERS;

                // On prévient
                try {
                    // Starts the current player's pulse and stops the one at index (coup + 1) %
                    // NB_PLAYERS. The lambda reads coup and player, which works because Invoke
                    // runs it before the loop goes on.
                    this.Dispatcher.Invoke(new Action(() => {
                        this.Storyboards[player].Begin(this, true);
                        this.Storyboards[(coup + 1) % NB_PLAYERS].Stop(this);
                    }), null);

                    #region SND / RCV

                    // On checke si le joueur à envoyé quelque chose
                    if (players[player].Available > 0) {
                        // Reads whatever the player sent before its turn, up to the buffer size,
                        // and drops it, so the opcode read below comes from data sent after this
                        // UPD.
                        players[player].Receive(data);
                    }

                    // On reçoit les mises à jour occasionnées par l'autre
                    HashSet<Coord> u = new HashSet<Coord>();

                    // Joins the last changes of every player, the opponent's move and the player's
                    // own previous move alike, so the UPD sent has no duplicate cells.
                    for (int i = 0; i < Updates.Length; i++) {
                        u.UnionWith(Updates[i]);
                    }

                    #region UPD { n ( uchar ) } { pos x ( uchar ) } { pos y ( uchar ) } { type 1 } { nb pop 1 } { type 2 } { nb pop 2 }...
                    // Same 5-byte cell layout as MAP, with the actual contents of each changed
                    // cell and the count cast to a byte.
                    lBuilder.AddRange(Encoding.ASCII.GetBytes("UPD"));
                    lBuilder.Add((byte)u.Count);
                    foreach (Coord c in u) {
                        int i = c.X;
                        int j = c.Y;
                        lBuilder.Add((byte)i);
                        lBuilder.Add((byte)j);
                        if (Grille.Cells[i, j].Content == Species.Humans) {
                            lBuilder.Add(Grille.Cells[i, j].Occurrences);
                        }
                        else {
                            lBuilder.Add(0);
                        }
                        if (Grille.Cells[i, j].Content == Species.Vampires) {
                            lBuilder.Add(Grille.Cells[i, j].Occurrences);
                        }
                        else {
                            lBuilder.Add(0);
                        }
                        if (Grille.Cells[i, j].Content == Species.WereWolves) {
                            lBuilder.Add(Grille.Cells[i, j].Occurrences);
                        }
                        else {
                            lBuilder.Add(0);
                        }
                    }
                    #endregion

                    players[player].Send(lBuilder.ToArray());
                    lBuilder.Clear();

                    // Clears the board's record of changes before the action is applied; after the
                    // action, UpdatedCells is copied into Updates[player].
                    Grille.ResetUpdates();

                    #endregion

                    // On attend la réponse du joueur (max duréeCoupMax)
                    DateTime deb = DateTime.Now;
                    // deb marks when the UPD was sent, and every wait in this turn compares
                    // against it, so the limit covers the whole answer and not each piece.
                    bool timeOut = false;

                    // Available is checked first, so timeOut stays false if 3 bytes have already
                    // arrived. The loop also stops at the time limit or when ON is cleared.
                    while (players[player].Available < 3 && !(timeOut = (DateTime.Now - deb >= duréeCoupMax)) && ON) {
                        Thread.Sleep(100);
                    }

                    if (!ON) {
                        return;
                    }

                    if (timeOut) {
                        // Serves as the time-out signal; its catch below skips the turn and the
                        // game goes on.
                        throw new UnauthorizedAccessException();
                    }

                    #region MOV { n ( uchar ) {pos x ( uchar ) pos y ( uchar ) nb ( uchar ) destx desty}
                    // Reads the 3-byte opcode, which decides how many more bytes the frame needs.
                    int qte = players[player].Receive(data, 3, SocketFlags.Partial);
                    switch(Encoding.ASCII.GetString(data, 0, 3)){
                        #region ATK { pos x ( uchar ) } { pos y ( uchar ) }
                        // ATK is followed by the 2 bytes of the target cell.
                        case "ATK":

                            // On attend la fin de la trame (dans le délai du coup)
                            while (players[player].Available < 2 && !(timeOut = (DateTime.Now - deb >= duréeCoupMax)) && ON) {
                                Thread.Sleep(100);
                            }

                            if (!ON) {
                                return;
                            }

                            if (timeOut) {
                                throw new UnauthorizedAccessException();
                            }

                            // On reçoit la suite de la trame
                            qte = players[player].Receive(data, 2, SocketFlags.Partial);
                            // The receive put the target at data[0] and data[1], over the opcode.
                            Grille.Attack(Espèces[player], new Coord(data[0], data[1]));
                            if (savePartie != null) {
                                savePartie.WriteLine("PLY{0} ATK {1} {2}", player, data[0], data[1]);
                            }
                            break;
                        #endregion

                        #region MOV { nb deplacements } { pos x ( uchar ) pos y ( uchar ) nb ( uchar ) destx desty}
                        // MOV is followed by a count byte, then 5 bytes per move: source x, source
                        // y, number, destination x, destination y.
                        case "MOV":

                            // On vide le bloc de déplacement
                            dep.Clear();

                            // On attend la fin de la trame (dans le délai du coup)
                            while (players[player].Available < 1 && !(timeOut = (DateTime.Now - deb >= duréeCoupMax)) && ON) {
                                // Polls for the count byte under the same per-turn limit.
                                Thread.Sleep(100);
                            }

                            if (!ON) {
                                return;
                            }

                            if (timeOut) {
                                throw new UnauthorizedAccessException();
                            }

                            // On reçoit le nombre de déplacements
                            players[player].Receive(data, 1, SocketFlags.Partial);

                            // On attend la fin de la bonne longueur de trame (dans le délai du coup)
                            while (players[player].Available < 5 * data[0] && !(timeOut = (DateTime.Now - deb >= duréeCoupMax)) && ON) {
                                // Waits for all of the blocks: a count of 2 needs 10 bytes.
                                Thread.Sleep(100);
                            }

                            if (!ON) {
                                return;
                            }

                            if (timeOut) {
                                throw new UnauthorizedAccessException();
                            }

                            // Only 1 to 3 moves are accepted. The check comes after the wait, so a
                            // count of 0 still reaches this point and is treated as cheating.
                            if (data[0] < 1 || data[0] > 3) {
                                throw new CheatException("Nombre de déplacements incorrects", Espèces[player]);
                            }

                            // On reçoit la suite de la trame
                            qte = players[player].Receive(data, 5 * data[0], SocketFlags.Partial);
                            // qte holds the bytes actually read, and both loops below step through
                            // qte, not through the declared count.
                            if (savePartie != null) {
                                savePartie.Write("PLY{0} MOV {1}", player, qte / 5);
                            }

                            // On met à jour le bloc de déplacement des sources
                            for (int dec = 0; dec < qte; dec += 5) {
                                // Sums the numbers by source cell, so moving 3 and then 3 from a
                                // cell of 5 totals 6 and is caught below.
                                Coord c = new Coord(data[dec], data[dec + 1]);
                                if (dep.ContainsKey(c)) {
                                    dep[c] += data[dec + 2];
                                }
                                else {
                                    dep[c] = data[dec + 2];
                                }
                            }

                            // On teste les déplacements max
                            foreach (KeyValuePair<Coord, int> pair in dep) {
                                // Every source is checked before any Move runs, so a MOV that
                                // fails this check leaves the board unchanged.
                                if (Grille.Cells[pair.Key.X, pair.Key.Y].Occurrences < pair.Value) {
                                    throw new CheatException("Le joueur n'a pas respecté les règles du MOV", Espèces[player]);
                                }
                            }

                            // On met à jour les déplacement sur la grille
                            for (int dec = 0; dec < qte; dec += 5) {
                                // The moves are applied in the order they were received, and each
                                // is appended to the same log line.
                                Coord src = new Coord(data[dec], data[dec + 1]);
                                Coord dst = new Coord(data[dec + 3], data[dec + 4]);
                                Grille.Move(Espèces[player], src, dst, data[dec + 2]);
                                if (savePartie != null) {
                                    savePartie.Write(" {0} {1} {2} {3} {4}", src.X, src.Y, data[dec + 2], dst.X, dst.Y);
                                }
                            }
                            if (savePartie != null) {
                                // Ends the log line that was started with the MOV count.
                                savePartie.WriteLine(String.Empty);
                            }
                            break;
                        #endregion

                        default:
                            // A bad opcode goes to the general catch: the player loses and the
                            // game ends.
                            throw new IOException("Erreur de protocole, attendu: MOV ou ATK");
                    }
                    #endregion

                    // On met les updates des deux joueurs
                    Updates[player].Clear();

                    // The cells changed by this action replace the player's earlier set and are
                    // sent with the next UPD.
                    foreach (Coord c in Grille.UpdatedCells) {
                        Updates[player].Add(c);
                    }

                    GrilleDisplay.Dispatcher.Invoke(new Action(() => GrilleDisplay.InvalidateVisual()), null);

                    // On sort si l'un des deux camps a gagné
                    if (Grille.VampiresCount == 0) {
                        // The vampire count is tested first, so if both counts reach 0 in the same
                        // turn, the werewolves win.
                        vainqueur = Species.WereWolves;
                        break;
                    }

                    if (Grille.WerewolvesCount == 0) {
                        vainqueur = Species.Vampires;
                        break;
                    }
                }
                catch (CheatException cheat) {
                    // Cheating ends the game with a win for the other side. The dialog blocks this
                    // thread until it is closed.
                    this.Dispatcher.Invoke(new Action(delegate() {
                        MessageBox.Show(this, String.Format("Les {0} ont triché: {1}", cheat.Tricheur == Species.Vampires ? "Vampires" : "Loups", cheat.Message), _dlgBoxTitle);
                    }), null);
                    if (cheat.Tricheur == Species.Vampires) {
                        vainqueur = Species.WereWolves;
                    }
                    else {
                        vainqueur = Species.Vampires;
                    }
                    // Il a triché on met fin à la partie
                    if (savePartie != null) {
                        savePartie.WriteLine("PLY{0} CHT", player);
                    }
                    break;
                }
                catch (UnauthorizedAccessException) {
                    // Si on va trop longtemps 
                    // On prévient les deux participants
                    // On passe la main à l'autre joueur
                    if (savePartie != null) {
                        // A time-out loses only the turn: nothing breaks out of the loop, so the
                        // next coup goes to the other player.
                        savePartie.WriteLine("PLY{0} TIME OUT", player);
                    }

                    // Invoke waits until the dialog is closed, so stopping the timer around it
                    // keeps the time spent in the dialog out of Durée.
                    Timer.Stop();
                    this.Dispatcher.Invoke(new Action(() =>
                        MessageBox.Show(this, String.Format("Les {0} ont fait un time out: ils passent leur tour.", 
                            Espèces[player] == Species.Vampires ? "Vampires" : "Loups"), _dlgBoxTitle)), null);
                    Timer.Start();
                    
                }
                catch(Exception e){
                    // Si plantage participant, la partie est finie (l'autre camp gagne)
                    // et on ferme tous les sockets
                    this.Dispatcher.Invoke(new Action(() =>
                        MessageBox.Show(this, String.Format("Les {0} sont devenus fous : {1}", 
                            Espèces[player] == Species.Vampires ? "Vampires" : "Loups", e.Message), _dlgBoxTitle)), null);
                    // Any other failure, such as a socket error or a bad opcode, makes the player
                    // whose turn it was lose and ends the game.
                    if (Espèces[player] == Species.Vampires) {
                        vainqueur = Species.WereWolves;
                    }
                    else {
                        vainqueur = Species.Vampires;
                    }
                    if (savePartie != null) {
                        savePartie.WriteLine("PLY{0} BUG", player);
                    }                                        
                    break;
                }
                // The time limit is checked only after odd coups, that is after the second player
                // moves, so both sides have had the same number of turns.
                if (coup % 2 == 1 && Durée > duréePartieMax) {
                    break;
                }
            }
            // On arrête le timer
            Timer.Stop();

            // On arrete les animations
            this.Dispatcher.Invoke(new Action(() => {
                // Animations belong to the UI thread, so they are stopped through the Dispatcher.
                for (int i = 0; i < Storyboards.Length; i++) {
                    Storyboards[i].Stop(this);
                }
            }), null);

            // S'il n'y a pas de vainqueur, on compare le nb de la pop
            if (vainqueur == Species.None) {
                // With no winner yet, the larger population wins; equal counts leave None, which
                // is shown as a draw.
                if (Grille.VampiresCount < Grille.WerewolvesCount) {
                    vainqueur = Species.WereWolves;
                }
                else if (Grille.WerewolvesCount < Grille.VampiresCount) {
                    vainqueur = Species.Vampires;
                }
            }


            #region END
            byte[] finMsg = Encoding.ASCII.GetBytes("END");

            // END is sent to each socket still connected; a SocketException means the client has
            // already gone and is ignored.
            for (int i = 0; i < NB_PLAYERS; i++) {
                // On notifie la donnée au client
                if (players[i] != null && players[i].Connected) {
                    try {
                        players[i].Send(finMsg);
                    }
                    catch (SocketException) {
                        // Le joueur est déjà parti
                    }
                }
            }

            if (savePartie != null) {
                savePartie.WriteLine("END");
            }

            #endregion

            // On envoie l'au revoir et on ferme
            #region BYE
            byte[] byeMsg = Encoding.ASCII.GetBytes("BYE");

            // BYE follows END the same way; after it, the server sends nothing more to these
            // clients.
            for (int i = 0; i < NB_PLAYERS; i++) {
                // On notifie la donnée au client
                if (players[i] != null && players[i].Connected) {
                    try {
                        players[i].Send(byeMsg);
                    }
                    catch (SocketException) {
                        // Le joueur est déjà parti
                    }
                }
            }

            // Every socket is closed, including those seen as disconnected, so the next game
            // starts with a new players array.
            for (int i = 0; i < NB_PLAYERS; i++) {
                // On ferme la connexion du client
                if (players[i] != null) {
                    players[i].Close();
                    players[i].Dispose();
                }
            }
            #endregion

            // On affiche le résultat (coup vaut déjà MAX_COUPS si la boucle est allée jusqu'au bout)
            int nbCoups = Math.Min(coup + 1, MAX_COUPS);
            // nbCoups is the number of turns shown. A break at coup 7 gives 8; a full run with
            // MAX_COUPS 100 leaves coup at 100, and the Min call keeps 100. The dialog blocks this
            // thread, and so the server's next accept, until it is closed.
            switch (vainqueur) {
                case Species.None:
                    GrilleDisplay.Dispatcher.Invoke(new Action(() =>
                    MessageBox.Show(this, String.Format("Match nul en {0} coups", nbCoups), _dlgBoxTitle)), null);
                    break;

                case Species.Vampires:
                    GrilleDisplay.Dispatcher.Invoke(new Action(() =>
                    MessageBox.Show(this, String.Format("Victoire des vampires en {0} coups", nbCoups), _dlgBoxTitle)), null);
                    break;

                case Species.WereWolves:
                    GrilleDisplay.Dispatcher.Invoke(new Action(() =>
                    MessageBox.Show(this, String.Format("Victoire des loups garous en {0} coups", nbCoups), _dlgBoxTitle)), null);
                    break;

                default:
                    // Humans are not a side that can win, so this case is never taken by the
                    // outcomes set above.
                    throw new Exception("Bizarre, les humains ont gagné");
            }
        }

        /// <summary>
        /// Builds a small board in code instead of reading a map: 5 high, 6 wide, two human homes
        /// of 1 and one home of 2 for each of werewolves and vampires.
        /// </summary>
        private void GetTestGrille()
        {
            this.Grille.SetHeight(5);
            this.Grille.SetWidth(6);

            this.Grille.SetHome(2, 2, Species.Humans, 1);
            this.Grille.SetHome(2, 3, Species.WereWolves, 2);
            this.Grille.SetHome(5, 4, Species.Vampires, 2);
            this.Grille.SetHome(4, 4, Species.Humans, 1);
        }

        #region INotifyPropertyChanged Membres

        /// <summary>
        /// Raised by the Durée setter so that bindings refresh the elapsed time.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }

}

/*
 * Runs one level: it reads the level file and animation settings, loads tile, entrance, exit and
 * spritesheet textures, and keeps booleanMap, a per-pixel solid/empty map, in step with the map
 * tile pixels. Each frame OnGameProcessing spawns worms on a timer, updates them, carves terrain
 * for digging and exploding worms, drives their sounds and picks the next screen; OnRenderFrame
 * draws visible tiles, sprites and widgets. Input handlers move the camera, choose actions, assign
 * them to worms and stamp bridges into both booleanMap and the tiles. The constructor loads data
 * Initialize uses, and Initialize creates objects OnCreateDevice dereferences, so that order is
 * required.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;
using System.Drawing;
using Nini.Config;
using Microsoft.DirectX.DirectSound;

namespace TheWormings
{
    /// <summary>
    /// Game state driven by the surrounding framework; OnGameProcessing returns a StackUpdate
    /// saying whether to push a pause or results screen and whether to pop this one.
    /// </summary>
    public class GameScreen : GameState
    {
        #region [ Context variables ]

        /// <summary>
        /// Selects which spritesheet region and collision mask a bridge uses; the numeric order
        /// Base, Up, Down is what the key and wheel handlers step through with wraparound.
        /// </summary>
        enum BridgeType
        {
            Base = 0,
            Up = 1,
            Down = 2
        }

        /// <summary>
        /// Ids handed to the widgets when they are built; OnWidget compares the incoming id as an
        /// int against these values, so their order fixes the number each widget reports.
        /// </summary>
        enum WidgetID
        {
            ActionPanelId,
            MinimapId,
            GameInfoBoxId
        }

        private Wormings gameForm;    // forma do jogo

        #endregion [ Context variables ]

        #region[ Base description variables ]

        private string levelDesc;
        private string title;

        /// <summary>
        /// Holds the scroll offset; throughout this class world coordinates equal screen
        /// coordinates plus camera.Position, as used for highlight boxes and bridge placement.
        /// </summary>
        private Camera camera;

        private ActionPanel actionPanel;
        private Minimap miniMap;
        private GameInfoBox gameInfoBox;

        /// <summary>
        /// Both tile grids are indexed [row, column], sized in LoadLevel from map size divided by
        /// tile size, and filled in LoadStaticTextures.
        /// </summary>
        private Texture[,] backgroundSplitImages;
        /// <summary>
        /// Map tiles are also written in place when terrain is carved or a bridge is placed, so
        /// their pixels carry the level's current shape.
        /// </summary>
        private Texture[,] mapSplitImages; // Matriz de texturas do mapa devidamente segmentado
        
        // Parâmetros para a renderização rápida dos tiles do background e do mapa
        private int tileMinBoundRowIndex;   // delimita a linha mínima renderizada das matrizes de tiles do background e do mapa
        private int tileMaxBoundRowIndex;   // delimita a linha máxima renderizada das matrizes de tiles do background e do mapa
        private int tileMinBoundColumnIndex; // delimita a coluna mínima renderizada das matrizes de tiles do background e do mapa
        private int tileMaxBoundColumnIndex; // delimita a coluna máxima renderizada das matrizes de tiles do background e do mapa
        
        private string tilesRootPath; // raiz dos tiles de mapa

        private int tileWidth, tileHeight; // largura e altura dos tiles do mapa

        /// <summary>
        /// Positions come from the level file in LoadLevel; Pivot is set to half the texture size
        /// in LoadStaticTextures; both feed the spawn point and the bridge hit boxes.
        /// </summary>
        private StaticSprite entrance;
        private StaticSprite exit;

        private Texture entranceTexture;
        private Texture exitTexture;

        /// <summary>
        /// World-space rectangle that a worm's whole collision box must lie inside for the worm to
        /// switch to Winning; its shape depends on the level style.
        /// </summary>
        private RectangleF exitBoundingBox;

        /// <summary>
        /// One flag per map pixel, indexed [y, x], true where terrain is solid. Derived from the
        /// map tiles once, then kept in step by digging, explosions and bridges.
        /// </summary>
        private bool[,] booleanMap;

        #endregion [ Base description variables ]

        #region [ Bridge building description variables ]

        /// <summary>
        /// Read from the level file; chooses entrance and exit textures, the exit bounding box
        /// shape and a hit-box adjustment in CheckBridgePosition.
        /// </summary>
        LevelStyle levelStyle;

        /// <summary>
        /// Per-pixel masks cut from the spritesheet at the matching draw rectangles, indexed [row,
        /// column]; true marks a bridge pixel that is tested for collisions and stamped into the
        /// map.
        /// </summary>
        bool[,] baseBridgeMask;
        bool[,] leftUpBridgeMask;
        bool[,] leftDownBridgeMask;

        /// <summary>
        /// Result of the latest CheckBridgePosition; picks the preview tint and gates PlaceBridge.
        /// </summary>
        private bool bridgeWellPlaced;
        /// <summary>
        /// Starts at Base, the enum's default value.
        /// </summary>
        BridgeType currentBridgeType;

        /// <summary>
        /// Spritesheet size in pixels, saved in LoadWormSheet so PlaceBridge can lock the whole
        /// sheet with matching dimensions.
        /// </summary>
        int spritesheetWidth;
        int spritesheetHeight;

        /// <summary>
        /// Source rectangles of the three bridge images in the worm spritesheet; the same
        /// rectangles cut the collision masks, and their half sizes centre the preview on the
        /// cursor.
        /// </summary>
        Rectangle baseBridgeDrawRectangle = new Rectangle(336, 246, 43, 6);
        Rectangle leftUpBridgeDrawRectangle = new Rectangle(392, 235, 44, 17);
        Rectangle leftDownBridgeDrawRectangle = new Rectangle(448, 235, 44, 17);
        /// <summary>
        /// Top-left corner of the bridge preview in screen coordinates; camera.Position is added
        /// wherever it is tested against or written into the map.
        /// </summary>
        Point currentBridgePosition = Point.Empty;

        
        Color goodBridgePlacementColor = Color.Green;
        Color badBridgePlacementColor = Color.Red;

        #endregion [ Bridge building description variables ]

        #region[ State control variables ]

        // Checa se devemos pausar o jogo ou ir para outra tela
        private bool pauseScreen;
        /// <summary>
        /// Set once enough worms are saved; handed to LevelCompletedScreen as the success flag and
        /// cleared right after.
        /// </summary>
        private bool levelCompleted;

        private float elapsedTime;

        #endregion[ State control variables ]
        
        #region [ Game parameters ]

        // Sprite batch responsável por renderizar as texturas
        private Microsoft.DirectX.Direct3D.Sprite spriteBatch;
        
        /* Estado de jogo */
        private int levelMinimumGoal;       // Quantidade mínima de worms que salvas na fase para que seja possivel
                                            // prosseguir para a próxima
        private int alreadySavedWorms;      // Número de worms que já conseguiram sair da fase
        /// <summary>
        /// Lowered whenever a worm is saved, leaves the map or dies; together with
        /// alreadySavedWorms it tells whether the goal is still reachable.
        /// </summary>
        private int avaliableWorms;         // Número de worms que ainda tem chance de sair da fase
        private int createdWorms;           // Número de worms que já foram criados e estão na fase
        private int wormsToBeCreated;       // Número de worms que a fase necessita para ser concluída
        /// <summary>
        /// Starts at 0 and grows by elapsedTime each frame until it exceeds creationPeriod; on a
        /// spawn the period is subtracted, so any overshoot carries into the next wait.
        /// </summary>
        private float pastWormCreate;       // Tempo passado desde a última criação de worm
        private readonly float creationPeriod = 2.5f; // Período entre cada aparição de worms

        /* Worms */
        private List<Worm> worms;                               // Worms in our map
        /// <summary>
        /// Worms that reached the Dead state are moved here; they are still updated and drawn but
        /// no longer counted, checked for bridges or selectable.
        /// </summary>
        private List<Worm> deadWorms;                           // Worms already dead
        /// <summary>
        /// One count per action, indexed by ActionID and filled in LoadLevel; the same array is
        /// handed to the ActionPanel.
        /// </summary>
        private int[] avaliableActions = new int[Worm.AvaliableActions];
        /// <summary>
        /// ID of the hovered or clicked worm; -1 means none, and then no highlight is drawn.
        /// </summary>
        private int highlightedWormID = -1;
        private Color highlightColor = Color.GreenYellow;
        private ColorValue highlightFontColor = ColorValue.FromColor(Color.GreenYellow);
        /// <summary>
        /// Worms that accepted the Stop action; the list is passed to every Worm.Update call.
        /// </summary>
        private List<Worm> stoppers;
        private ActionID ActualActionSelection
        {
            get
            {
                return actionPanel.ActualSelection;
            }
        }
        /// <summary>
        /// Last mouse position in screen pixels, refreshed in OnMouseMove.
        /// </summary>
        private Vector2 mousePos = Vector2.Empty;

        /// <summary>
        /// When true, the next Initialize and OnCreateDevice skip loading; OnCreateDevice then
        /// clears it, and so does OnDestroyDevice.
        /// </summary>
        private bool preloaded = false;
        /// <summary>
        /// Set when a pause screen is pushed; the next OnGameProcessing resumes worm sounds and
        /// clears it.
        /// </summary>
        private bool wasPaused = false;
        #endregion [ Game parameters ]

        #region [ Audio context ]

        /// <summary>
        /// Created in InitializeSound and restarted, looping, by OnGameProcessing whenever it is
        /// stopped while musicOn is true.
        /// </summary>
        private SecondaryBuffer backgroundMusic;
        /// <summary>
        /// Toggled by the MusicOnOff key; while false the per-frame restart of the music is
        /// skipped.
        /// </summary>
        private bool musicOn = true;

        #endregion [ Audio context ]

        #region [ Properties ]

        /// <summary>
        /// Lets the owner mark resources as already loaded, so the next Initialize and
        /// OnCreateDevice pair keeps the existing objects.
        /// </summary>
        internal bool Preloaded
        {
            set
            {
                preloaded = value;
            }
        }

        #endregion [ Properties ]
            
        // Construtor         
        public GameScreen(Wormings gameForm, string iniFile)
        {
            // No device objects are made here. LoadWormSheetParameters fills Worm's static
            // animation table, and LoadLevel sets tile sizes, the tile grids, entrance, exit and
            // goals that Initialize and OnCreateDevice read later.
            this.gameForm = gameForm;
            levelDesc = iniFile;
            
            LoadWormSheetParameters(); // Carregando os parâmetros da worm spritesheet
            LoadLevel(); // Carregando os parâmetros da fase
        }

        // Método pré-implementado da classe abstrata GameState responsável por inicializar os objetos do DirectX

        public override void OnCreateDevice(Microsoft.DirectX.Direct3D.Device graphicsDevice)
        {
            // Loads every device-dependent resource unless preloaded is set, in which case it only
            // consumes the flag. It dereferences camera, gameInfoBox, miniMap and actionPanel,
            // which only Initialize creates.
            if (!preloaded)
            {
                if (Worm.HighlightFont != null)
                {
                    Worm.HighlightFont.OnCreateDevice(graphicsDevice);
                }

                spriteBatch = new Microsoft.DirectX.Direct3D.Sprite(graphicsDevice); // Criando e associando o spritebatch ao device
                // Must run before any PlaceBridge, since it records the spritesheet size and
                // builds the bridge masks.
                LoadWormSheet(graphicsDevice);  // Carregando a spritesheet do worm
                // Also builds booleanMap on the first call, after the map tiles are loaded.
                LoadStaticTextures(graphicsDevice); // Carregando as texturas estáticas

                camera.ScreenSize = gameForm.ScreenSize;
                // Map size in pixels is tile count times tile size; for example 10 columns of
                // 64-pixel tiles give 640, so any remainder dropped in LoadLevel lies outside the
                // camera's map.
                camera.MapSize = new Size(mapSplitImages.GetLength(1) * tileWidth, mapSplitImages.GetLength(0) * tileHeight);

                gameInfoBox.OnCreateDevice(graphicsDevice);

                miniMap.OnCreateDevice(graphicsDevice);
                miniMap.ActualCameraSize = camera.ScreenSize;
                
                actionPanel.OnCreateDevice(graphicsDevice);
            }
            else
            {
                // Consumes the flag so the following device creation loads normally.
                preloaded = false;
            }
        }

        #region [ Tiles loading methods ]

        // Método responsável por carregar a textura com a worm spritesheet

        private void LoadWormSheet(Microsoft.DirectX.Direct3D.Device graphicsDevice)
        {
            // Loads the worm spritesheet at its native size, cuts the three bridge masks from it
            // before handing it to Worm, then turns the deform image into Worm.ExplosionMask and
            // disposes that texture, since only the mask is kept.
            IConfigSource source = Wormings.Settings;
            source.ExpandKeyValues();

            Texture tempTexture;
            string filePath;

            // Carregando a worm spritesheet
            filePath = source.Configs["Animations"].Get("Spritesheet");

            // Pegando o tamanho da imagem
            ImageInformation info = TextureLoader.ImageInformationFromFile(filePath);
            // Stored for PlaceBridge, which locks the whole sheet with these dimensions.
            spritesheetHeight = info.Height;
            spritesheetWidth = info.Width;

            tempTexture = TextureLoader.FromFile(graphicsDevice, filePath, info.Width, info.Height,
                                                        0, Usage.None, Format.Unknown, Pool.Managed,
                                                        Filter.Linear, Filter.Linear, 0);

            // GenerateBridgeMasks locks the texture read-only and reads the three bridge
            // rectangles from it.
            GenerateBridgeMasks(tempTexture, spritesheetWidth, spritesheetHeight);

            Worm.WormSpritesheet = tempTexture;

            // Carregando a máscara de deform
            filePath = source.Configs["Animations"].Get("DeformMask");
            info = TextureLoader.ImageInformationFromFile(filePath);

            tempTexture = TextureLoader.FromFile(graphicsDevice, filePath, info.Width, info.Height, 
                                                        0, Usage.None, Format.Unknown, Pool.Managed, 
                                                        Filter.Linear, Filter.Linear, 0);

            // The mask is a plain bool array, so it outlives the texture disposed on the next
            // line.
            Worm.ExplosionMask = GenerateExplosionMask(tempTexture, info.Width, info.Height);
            tempTexture.Dispose();
        }
        /// <summary>
        /// Builds Worm's animation table: for each state index from 0 to Worm.StatesNumber - 1 it
        /// reads the start and end cell from the [Animations] section under keys named after the
        /// state. A state with no case here keeps a fresh StartEndCellPair with default values.
        /// Runs from the constructor, before any worm exists.
        /// </summary>
        private void LoadWormSheetParameters()
        {
            IConfigSource source = Wormings.Settings;
            source.ExpandKeyValues();

            Worm.StartEndCellPair[] stateCells = new Worm.StartEndCellPair[Worm.StatesNumber];
            for (int i = 0; i < Worm.StatesNumber; i++)
            {
                stateCells[i] = new Worm.StartEndCellPair();
                switch ((Worm.WormState)i)
                {
                    case Worm.WormState.Walking:
                        stateCells[i].startCell = source.Configs["Animations"].GetInt("WalkingStartCell");
                        stateCells[i].endCell = source.Configs["Animations"].GetInt("WalkingEndCell");
                        break;
                    case Worm.WormState.Blowing:
                        stateCells[i].startCell = source.Configs["Animations"].GetInt("BlowingStartCell");
                        stateCells[i].endCell = source.Configs["Animations"].GetInt("BlowingEndCell");
                        break;
                    case Worm.WormState.Falling:
                        stateCells[i].startCell = source.Configs["Animations"].GetInt("FallingStartCell");
                        stateCells[i].endCell = source.Configs["Animations"].GetInt("FallingEndCell");
                        break;
                    case Worm.WormState.Drilling:
                        stateCells[i].startCell = source.Configs["Animations"].GetInt("DrillingStartCell");
                        stateCells[i].endCell = source.Configs["Animations"].GetInt("DrillingEndCell");
                        break;
                    case Worm.WormState.Parachuting:
                        stateCells[i].startCell = source.Configs["Animations"].GetInt("ParachutingStartCell");
                        stateCells[i].endCell = source.Configs["Animations"].GetInt("ParachutingEndCell");
                        break;
                    case Worm.WormState.Stopping:
                        stateCells[i].startCell = source.Configs["Animations"].GetInt("StoppingStartCell");
                        stateCells[i].endCell = source.Configs["Animations"].GetInt("StoppingEndCell");
                        break;
                    case Worm.WormState.Exploding:
                        stateCells[i].startCell = source.Configs["Animations"].GetInt("ExplodingStartCell");
                        stateCells[i].endCell = source.Configs["Animations"].GetInt("ExplodingEndCell");
                        break;
                    case Worm.WormState.Splatting:
                        stateCells[i].startCell = source.Configs["Animations"].GetInt("SplattingStartCell");
                        stateCells[i].endCell = source.Configs["Animations"].GetInt("SplattingEndCell");
                        break;
                    case Worm.WormState.PreparingToDrill:
                        stateCells[i].startCell = source.Configs["Animations"].GetInt("PreparingToDrillStartCell");
                        stateCells[i].endCell = source.Configs["Animations"].GetInt("PreparingToDrillEndCell");
                        break;
                    case Worm.WormState.PreparingToBlow:
                        stateCells[i].startCell = source.Configs["Animations"].GetInt("PreparingToBlowStartCell");
                        stateCells[i].endCell = source.Configs["Animations"].GetInt("PreparingToBlowEndCell");
                        break;
                    case Worm.WormState.PreparingToParachute:
                        stateCells[i].startCell = source.Configs["Animations"].GetInt("PreparingToParachuteStartCell");
                        stateCells[i].endCell = source.Configs["Animations"].GetInt("PreparingToParachuteEndCell");
                        break;
                    case Worm.WormState.BackFromBlowing:
                        stateCells[i].startCell = source.Configs["Animations"].GetInt("BackFromBlowingStartCell");
                        stateCells[i].endCell = source.Configs["Animations"].GetInt("BackFromBlowingEndCell");
                        break;
                    case Worm.WormState.BackFromDrilling:
                        stateCells[i].startCell = source.Configs["Animations"].GetInt("BackFromDrillingStartCell");
                        stateCells[i].endCell = source.Configs["Animations"].GetInt("BackFromDrillingEndCell");
                        break;
                    case Worm.WormState.BackFromParachuting:
                        stateCells[i].startCell = source.Configs["Animations"].GetInt("BackFromParachutingStartCell");
                        stateCells[i].endCell = source.Configs["Animations"].GetInt("BackFromParachutingEndCell");
                        break;
                    case Worm.WormState.Winning:
                        stateCells[i].startCell = source.Configs["Animations"].GetInt("WinningStartCell");
                        stateCells[i].endCell = source.Configs["Animations"].GetInt("WinningEndCell");
                        break;
                    case Worm.WormState.Dead:
                        stateCells[i].startCell = source.Configs["Animations"].GetInt("DeadStartCell");
                        stateCells[i].endCell = source.Configs["Animations"].GetInt("DeadEndCell");
                        break;
                }
            }
            Worm.StateCells = stateCells;
        }

        // Método responsável por carregar as texturas estáticas (entrada e saída)

        private void LoadStaticTextures(Microsoft.DirectX.Direct3D.Device graphicsDevice)
        {
            // Picks the entrance and exit image paths by level style, loads them with the pivot at
            // the image centre, builds exitBoundingBox from the exit size, then loads all
            // background and map tiles and derives booleanMap on the first load.
            IConfigSource source = Wormings.Settings;
            source.ExpandKeyValues();

            string entranceFilePath = null;
            string exitFilePath = null;

            // LoadLevel always sets one of these three styles, so exactly one case supplies the
            // paths.
            switch (levelStyle)
            {
                case LevelStyle.Classic :
                    entranceFilePath = source.Configs["LevelStyles"].Get("ClassicStyleEntranceTexture");
                    exitFilePath = source.Configs["LevelStyles"].Get("ClassicStyleExitTexture");
                    break;

                case LevelStyle.Sci_Fi :
                    entranceFilePath = source.Configs["LevelStyles"].Get("Sci-FiStyleEntranceTexture");
                    exitFilePath = source.Configs["LevelStyles"].Get("Sci-FiStyleExitTexture");
                    break;

                case LevelStyle.Inferno :
                    entranceFilePath = source.Configs["LevelStyles"].Get("InfernoStyleEntranceTexture");
                    exitFilePath = source.Configs["LevelStyles"].Get("InfernoStyleExitTexture");
                    break;
            }

            ImageInformation info = TextureLoader.ImageInformationFromFile(entranceFilePath);

            entranceTexture = TextureLoader.FromFile(graphicsDevice, entranceFilePath, info.Width, info.Height,
                                                       0, Usage.None, Format.Unknown, Pool.Managed,
                                                       Filter.None, Filter.None, 0);
            // Integer division: a 65-pixel-wide image gets a pivot X of 32.
            entrance.Pivot = new Vector3(info.Width / 2, info.Height / 2, 0); // Posiciona a spritesheet no centro

            info = TextureLoader.ImageInformationFromFile(exitFilePath);
            exitTexture = TextureLoader.FromFile(graphicsDevice, exitFilePath, info.Width, info.Height,
                                                       0, Usage.None, Format.Unknown, Pool.Managed,
                                                       Filter.None, Filter.None, 0);
            exit.Pivot = new Vector3(info.Width / 2, info.Height / 2, 0); // Posiciona a spritesheet no centro

            // Offsets are relative to exit.Position; for a Classic 64x64 exit at (500, 300): X =
            // 500 - 12 = 488, Y = 300 - 16 = 284, width 23.04, height 48.
            switch (levelStyle)
            {
                case LevelStyle.Classic :
                    exitBoundingBox = new RectangleF(exit.Position.X - info.Width / 5, exit.Position.Y - info.Height / 4,
                                       info.Width * .36f, info.Height * .75f);
                    break;
                case LevelStyle.Inferno :
                    exitBoundingBox = new RectangleF(exit.Position.X - info.Width / 5 + 2, exit.Position.Y,
                                       info.Width * .4f - 6, info.Height *.5f);
                    break;
                case LevelStyle.Sci_Fi :
                    exitBoundingBox = new RectangleF(exit.Position.X - info.Width / 5, exit.Position.Y - info.Height / 4,
                                       info.Width * .36f, info.Height * .78f);
                    break;
            }
            
            // Carregando os tiles da map e do background
            for (int i = 0; i < backgroundSplitImages.GetLength(0); i++)
            {
                for (int j = 0; j < backgroundSplitImages.GetLength(1); j++)
                {
                    // File names join the row and column index with no separator, so row 2, column
                    // 3 reads background23.png and map23.png; both grids share the background
                    // grid's dimensions.
                    string bgFile = tilesRootPath + "/background" + i + j + ".png";
                    string mapFile = tilesRootPath + "/map" + i + j + ".png";

                    // Each tile is loaded at tileWidth x tileHeight; PreLoad asks Direct3D to
                    // upload the managed texture now rather than at first draw.
                    backgroundSplitImages[i,j] = TextureLoader.FromFile(graphicsDevice, bgFile, tileWidth, tileHeight, 
                                                                 0, Usage.None, Format.Unknown, Pool.Managed, 
                                                                 Filter.None, Filter.None, 0);
                    backgroundSplitImages[i, j].PreLoad();

                    mapSplitImages[i, j] = TextureLoader.FromFile(graphicsDevice, mapFile, tileWidth, tileHeight,
                                                                 0, Usage.None, Format.Unknown, Pool.Managed,
                                                                 Filter.None, Filter.None, 0);
                    mapSplitImages[i, j].PreLoad();
                }
            }

            // Gerando a máscara booleana
            if (booleanMap == null)
            {
                // Built only on the first load; later device recreations keep the existing map,
                // including terrain already removed or bridged.
                GenerateBooleanMap();
            }
        }
        #endregion [ Tiles loading methods ]

        #region [ GameScreen virtual inherited functions ]

        // Método pré-implementado responsável por destruir os objetos do DirectX
        public override void OnDestroyDevice()
        {
            // Releases device-bound resources and widget device state; each is null-checked so the
            // method can run even when creation did not complete.
            if (Worm.HighlightFont != null)
            {
                Worm.HighlightFont.OnDestroyDevice();
            }

            if (spriteBatch != null)
            {
                spriteBatch.Dispose();
            }

            if (Worm.WormSpritesheet != null)
            {
                Worm.WormSpritesheet.Dispose();
            }
      
            if (Worm.HighlightFont != null)
            {
                Worm.HighlightFont.OnDestroyDevice();
            }

            if (entranceTexture != null)
            {
                entranceTexture.Dispose();
            }
            if (exitTexture != null)
            {
                exitTexture.Dispose();
            }

            if (backgroundSplitImages != null)
            {
                for (int i = 0; i < backgroundSplitImages.GetLength(0); i++)
                {
                    for (int j = 0; j < backgroundSplitImages.GetLength(1); j++)
                    {
                        if (backgroundSplitImages[i, j] != null)
                        {
                            backgroundSplitImages[i, j].Dispose();
                        }
                    }
                }
            }

            if (mapSplitImages != null)
            {
                for (int i = 0; i < mapSplitImages.GetLength(0); i++)
                {
                    for (int j = 0; j < mapSplitImages.GetLength(1); j++)
                    {
                        if (mapSplitImages[i, j] != null)
                        {
                            mapSplitImages[i, j].Dispose();
                        }
                    }
                }
            }


            if (miniMap != null)
            {
                miniMap.OnDestroyDevice();
            }

            if (actionPanel != null)
            {
                actionPanel.OnDestroyDevice();
            }

            if (gameInfoBox != null)
            {
                gameInfoBox.OnDestroyDevice();
            }

            // Clearing the flag makes the next OnCreateDevice reload everything.
            preloaded = false;
        }

        // Método pré-implementado que deve ser implementado caso a aplicação seja Fullscreen
        public override void OnResetDevice(Microsoft.DirectX.Direct3D.Device graphicsDevice)
        {
            // After a device reset it restores font and sprite state, re-reads the screen size
            // into camera and minimap, re-clamps the camera and recomputes the visible tile range,
            // turns off fixed-function lighting, and resizes the widgets.
            if (Worm.HighlightFont != null)
            {
                Worm.HighlightFont.OnResetDevice(graphicsDevice);
            }

            if (spriteBatch != null)
            {
                spriteBatch.OnResetDevice();
            }

            camera.ScreenSize = gameForm.ScreenSize;
            if (miniMap != null)
            {
                miniMap.ActualCameraSize = camera.ScreenSize;
            }
            // The camera is clamped before BoundTiles so the tile range is computed from the
            // corrected position.
            camera.checkBounds();
            BoundTiles();

            graphicsDevice.RenderState.Lighting = false;

            if (actionPanel != null)
            {
                actionPanel.ScreenSize = gameForm.ScreenSize;
                actionPanel.OnResetDevice(graphicsDevice);
            }

            if (gameInfoBox != null)
            {
                gameInfoBox.ScreenSize = gameForm.ScreenSize;
                gameInfoBox.OnResetDevice(graphicsDevice);
            }
        }

        /// <summary>
        /// Both the template buffers and each worm's current buffer are set, since the ones in use
        /// are clones made in OnGameProcessing and are separate buffer objects.
        /// </summary>
        public override void OnSetEffectsVolume(int newVolume)
        {
            foreach (SecondaryBuffer sb in Worm.SoundBanks)
            {
                sb.Volume = newVolume;
            }

            foreach (Worm worm in worms)
            {
                if (worm.CurrentSoundBank != null && !worm.CurrentSoundBank.Disposed)
                {
                    worm.CurrentSoundBank.Volume = newVolume;
                }
            }
        }

        public override void OnSetMusicVolume(int newVolume)
        {
            if (backgroundMusic != null && !backgroundMusic.Disposed)
            {
                backgroundMusic.Volume = newVolume;
            }
        }

        /// <summary>
        /// Stops and disposes the template banks, every live worm's clone and the music; the
        /// Disposed checks elsewhere let later calls skip these buffers.
        /// </summary>
        public override void FreeAudioRes()
        {
            foreach (SecondaryBuffer sb in Worm.SoundBanks)
            {
                sb.Dispose();
            }

            if (worms != null)
            {
                foreach (Worm worm in worms)
                {
                    if (worm.CurrentSoundBank != null && !worm.CurrentSoundBank.Disposed)
                    {
                        if (worm.CurrentSoundBank.Status.Playing)
                        {
                            worm.CurrentSoundBank.Stop();
                        }
                        worm.CurrentSoundBank.Dispose();
                    }
                }
            }

            if (backgroundMusic != null && !backgroundMusic.Disposed)
            {
                if (backgroundMusic.Status.Playing) backgroundMusic.Stop();
                backgroundMusic.Dispose();
            }
        }

        /// <summary>
        /// Creates one buffer per effect plus the music buffer, all volume-controllable. The order
        /// of the names decides which buffer each Worm.SoundBanksID value reaches, because
        /// OnGameProcessing indexes Worm.SoundBanks with that value.
        /// </summary>
        public override void InitializeSound(Microsoft.DirectX.DirectSound.Device soundDevice, int musicVolume, int effectsVolume)
        {
            IConfigSource source = Wormings.Settings;
            source.ExpandKeyValues();

            string[] sounds = { "Blow", "Drill", "Explosion", "Winner", "Stupid" };

            BufferDescription desc = new BufferDescription();
            desc.GlobalFocus = false;
            // DirectSound only lets Volume be set on buffers created with ControlVolume, which
            // both volume handlers rely on.
            desc.ControlVolume = true;

            SecondaryBuffer[] sb = new SecondaryBuffer[sounds.Length];
            for (int i = 0; i < sounds.Length; i++)
            {
                string soundPath = source.Configs["Sounds"].Get(sounds[i]);
                sb[i] = new SecondaryBuffer(soundPath, desc, soundDevice);
                sb[i].Volume = effectsVolume;
            }

            Worm.SoundBanks = sb;

            // Reuses the same description, so the music buffer is volume-controllable too.
            backgroundMusic = new SecondaryBuffer(source.Configs["Sounds"].Get("BackgroundMusic"), desc, soundDevice);
            backgroundMusic.Volume = musicVolume;
        }

        // Método pré-implementado que deve ser implementado caso a aplicação suporte o método Present()
        public override void OnLostDevice()
        {
            // Passes the lost-device notice to the font, sprite batch and widgets so their
            // device-bound state can be rebuilt in OnResetDevice.
            if (Worm.HighlightFont != null)
            {
                Worm.HighlightFont.OnLostDevice();
            }

            if (spriteBatch != null && !spriteBatch.Disposed)
            {
                spriteBatch.OnLostDevice();
            }

            if (actionPanel != null)
            {
                actionPanel.OnLostDevice();
            }

            if (gameInfoBox != null)
            {
                gameInfoBox.OnLostDevice();
            }
        }

        /// <summary>
        /// Per frame, in order: resume sounds after a pause, keep the music looping, spawn a worm
        /// on the timer, update dead worms, update and classify live worms while driving their
        /// sounds, drop removed worms, carve terrain for diggers and explosions, then decide the
        /// next screen.
        /// </summary>
        public override StackUpdate OnGameProcessing(float elapsedTime)
        {
            // The first frame after returning from the pause screen resumes sounds from where
            // PauseEffects left them.
            if (wasPaused)
            {
                RestoreEffects();
                wasPaused = false;
            }

            if (backgroundMusic != null && !backgroundMusic.Disposed)
            {
                if (!backgroundMusic.Status.Playing && musicOn)
                    backgroundMusic.Play(0, BufferPlayFlags.Looping);
            }

            this.elapsedTime = elapsedTime;

            // Timer example with 1-second frames: the counter reads 0, 1, 2, 3; on the fourth
            // frame 3 > 2.5 spawns a worm and leaves 0.5. The spawn frame itself adds no time.
            if(createdWorms < wormsToBeCreated)
            {
                if (pastWormCreate > creationPeriod)
                {
                    // createdWorms serves as the ID, so IDs run 0, 1, 2 in spawn order;
                    // highlightedWormID is compared against them.
                    Worm worm = new Worm(createdWorms); // Creating a worm
                    // The spawn point sits left and up of the entrance position: Pivot is half the
                    // texture, so Pivot/2 is a quarter; a 64-wide entrance and a 20-pixel worm
                    // cell give X - 16 - 4.
                    Vector2 correctEntrancePosition = new Vector2( // Taking the entrance position
                                                                    entrance.XPosition - entrance.Pivot.X / 2
                                                                    - worm.CellWidth/5, // Width of the Worm * 
                                                                    entrance.YPosition - entrance.Pivot.Y / 2
                                                                  ); // Height of the worm * 


                    worm.State = Worm.WormState.Falling;    // The worm begins falling
                    worm.Position = correctEntrancePosition;
                    
                    worms.Add(worm);    // Adicionando o worm à lista para controle

                    createdWorms++;
                    pastWormCreate -= creationPeriod;

                    // The info box counts worms in play: raised on spawn, lowered when one is
                    // saved, leaves the map or dies.
                    gameInfoBox.RemainingWorms += 1;
                }
                else
                {
                    pastWormCreate += elapsedTime; // Accumulating the time passed between each worm creation
                }
            }

            // Dead worms still get Update with the current map and stoppers, but take no part in
            // the counting below.
            foreach (Worm worm in deadWorms)
            {
                worm.Update(elapsedTime, booleanMap, stoppers);
            }

            #region [ Updating each worm, handling collisions and dimensioning map goes here ]

            // Removals are deferred because a List cannot change during foreach, and carving waits
            // until every worm has been updated.
            List<Worm> drillingWorms = new List<Worm>();
            List<Worm> removedWorms = new List<Worm>();
            List<Worm> explodingWorms = new List<Worm>();

            foreach (Worm worm in worms)
            {
                if(worm.State != Worm.WormState.Dead)
                {
                    // RectangleF.Contains(RectangleF) needs the whole collision box inside the
                    // exit box; overlap alone does not trigger Winning.
                    if (exitBoundingBox.Contains(worm.CollisionBox))
                    {
                        worm.State = Worm.WormState.Winning;
                    }

                    // A worm on goal is counted once and queued for removal, so it cannot be
                    // counted again next frame.
                    if (worm.IsOnGoal) //If it's on goal
                    {
                        removedWorms.Add(worm);                    // Removing it

                        alreadySavedWorms++;                    // Counting another saved worm
                        avaliableWorms--;

                        gameInfoBox.SavedWorms = alreadySavedWorms;
                        gameInfoBox.RemainingWorms -= 1;

                        // Uses the same comparison as the end-of-level check below, so
                        // levelCompleted is true whenever the level ends by reaching the goal.
                        if (levelMinimumGoal <= alreadySavedWorms)
                        {
                            levelCompleted = true;
                        }
                    }
                    else
                    {
                        if (worm.IsOutOfMap) //If it's outside the map
                        {
                            removedWorms.Add(worm);    // Removing it
                            avaliableWorms--;

                            gameInfoBox.RemainingWorms -= 1;
                        }
                        else // Updating
                        {
                            // Only worms still in play are updated; saved and off-map worms are
                            // removed without an update this frame.
                            worm.Update(elapsedTime, booleanMap, stoppers);

                            // The state after Update decides the queue: Blowing and Drilling carve
                            // a rectangle, Exploding carves the explosion mask.
                            if (worm.State == Worm.WormState.Blowing || worm.State == Worm.WormState.Drilling)// Checking if it's digging
                            {
                                drillingWorms.Add(worm);
                            }
                            else
                            {
                                if (worm.State == Worm.WormState.Exploding)
                                {
                                    explodingWorms.Add(worm);
                                }
                                else
                                {
                                    // A worm that died during this update is counted out here
                                    // once; next frame its state is Dead, so the outer else moves
                                    // it to deadWorms without counting it again.
                                    if (worm.State == Worm.WormState.Dead)
                                    {
                                        avaliableWorms--;

                                        gameInfoBox.RemainingWorms -= 1;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Dead worms leave the live list but keep being updated and drawn from
                    // deadWorms.
                    removedWorms.Add(worm);
                    deadWorms.Add(worm);
                }

                #region [ Audio control ]

                int bank;

                // Maps the worm's state to a sound bank; any state not listed maps to None.
                switch(worm.State)
                {
                    case Worm.WormState.Blowing : bank = (int)Worm.SoundBanksID.Blow;
                                                  break;
                    case Worm.WormState.Drilling : bank = (int)Worm.SoundBanksID.Drill;
                                                  break;
                    case Worm.WormState.Exploding : bank = (int)Worm.SoundBanksID.Explosion;
                                                  break;
                    case Worm.WormState.Winning : bank = (int)Worm.SoundBanksID.Winner;
                                                  break;
                    case Worm.WormState.Splatting : bank = (int)Worm.SoundBanksID.Stupid;
                                                  break;
                    default : bank = (int)Worm.SoundBanksID.None;
                              break;
                }

                // Nothing happens for a worm that is silent and stays silent, and the inner check
                // acts only when the bank changes, so a looping drill sound is not restarted each
                // frame.
                if(!(worm.CurrentSoundBankID == Worm.SoundBanksID.None && bank == (int)Worm.SoundBanksID.None))
                {
                    if(bank != (int)worm.CurrentSoundBankID)
                    {
                        // Stop the music
                        if (worm.CurrentSoundBank != null && !worm.CurrentSoundBank.Disposed)
                        {
                            if (worm.CurrentSoundBank.Status.Playing)
                            {
                                worm.CurrentSoundBank.Stop();
                            }
                            worm.CurrentSoundBank.Dispose();
                        }
                        // Clone the sound 

                        if (bank != (int)Worm.SoundBanksID.None)
                        {
                            // A clone gives this worm its own buffer, so stopping or disposing it
                            // leaves the template in Worm.SoundBanks intact.
                            worm.CurrentSoundBank = Worm.SoundBanks[bank].Clone(gameForm.SoundDevice);
                            worm.CurrentSoundBankID = (Worm.SoundBanksID)bank;
                        }

                        // Blow and Drill sounds loop until the state changes; every other effect
                        // plays once.
                        if (worm != null && !worm.CurrentSoundBank.Disposed)
                        {
                            // Play the music
                            if (!worm.CurrentSoundBank.Status.Playing)
                            {
                                // This lines assure the drilling effect to have no pauses
                                if (worm.CurrentSoundBankID == Worm.SoundBanksID.Blow ||
                                    worm.CurrentSoundBankID == Worm.SoundBanksID.Drill)
                                    worm.CurrentSoundBank.Play(0, BufferPlayFlags.Looping);
                                else
                                    worm.CurrentSoundBank.Play(0, BufferPlayFlags.Default);
                            }
                        }
                        // Records the new bank, including None, so the next change is detected
                        // against it.
                        worm.CurrentSoundBankID = (Worm.SoundBanksID)bank;
                    }
                }

                #endregion [ Audio control ]
            }

            // Sounds of removed worms are stopped and disposed here, because the pause, volume and
            // free handlers only reach sounds through the live worms list.
            foreach(Worm worm in removedWorms)
            {
                #region [ Audio ]

                if (worm.CurrentSoundBank != null && !worm.CurrentSoundBank.Disposed)
                {
                    if (worm.CurrentSoundBank.Status.Playing)
                    {
                        worm.CurrentSoundBank.Stop();
                    }
                    worm.CurrentSoundBank.Dispose();
                }
                #endregion [ Audio ]

                worms.Remove(worm);
            }

            // Builds the rectangle of map pixels a digging worm clears: Drilling digs downward,
            // Blowing digs toward the side the worm faces.
            foreach(Worm worm in drillingWorms)
            {
                // Dimensioning the map
                Rectangle dimension = Rectangle.Empty;
                RectangleF wormCollisionBox = worm.CollisionBox;
                if (worm.State == Worm.WormState.Drilling)
                {
                    // First drilling frame clears from 10% down the box to its bottom, widened 3.5
                    // pixels to the left; later frames clear only the bottom tenth. For a box at
                    // (100, 50) sized 10x20: first (96, 52, 17, 18), later (96, 68, 17, 2).
                    if (worm.FirstDrillBlow)
                    {
                        worm.FirstDrillBlow = false;
                        dimension = new Rectangle((int)(wormCollisionBox.X-3.5f),
                                                           (int)(wormCollisionBox.Y + wormCollisionBox.Height * .1f),
                                                           (int)Math.Ceiling(wormCollisionBox.Width + 6.5f),
                                                           (int)Math.Ceiling(wormCollisionBox.Height * .9f));
                    }
                    else
                    {
                        dimension = new Rectangle((int)(wormCollisionBox.X - 3.5f),
                                                            (int)(wormCollisionBox.Y + wormCollisionBox.Height * .9f),
                                                            (int)Math.Ceiling(wormCollisionBox.Width + 6.5f),
                                                            (int)Math.Ceiling(wormCollisionBox.Height * .1f));
                    }
                }
                else
                {
                    // First blowing frame clears 90% of the box width, anchored at the right edge
                    // when XScale > 0 and at X otherwise; later frames clear 20%. For box X 100,
                    // width 10, facing right: first X 101 width 9, later X 108 width 2.
                    if (worm.FirstDrillBlow)
                    {
                        worm.FirstDrillBlow = false;
                        dimension = new Rectangle((int)(worm.XScale > 0 ? wormCollisionBox.Right - wormCollisionBox.Width * 0.9f : wormCollisionBox.X),
                                                            (int)wormCollisionBox.Y,
                                                            (int)Math.Ceiling(wormCollisionBox.Width * .9f),
                                                            (int)Math.Ceiling(wormCollisionBox.Height - 1));
                    }
                    else
                    {
                        dimension = new Rectangle((int)(worm.XScale > 0 ? wormCollisionBox.Right - wormCollisionBox.Width * 0.2f : wormCollisionBox.X),
                                            (int)wormCollisionBox.Y,
                                            (int)Math.Ceiling(wormCollisionBox.Width * .2f),
                                            (int)Math.Ceiling(wormCollisionBox.Height - 1));
                    }
                }

                // Checking the dimension bounds
                if (dimension.Top < 0)
                {
                    dimension.Y = 0;
                }

                // The clearing loops include Right and Bottom, so the far edge is pulled in to
                // size - 1. Map height 480, Y 470, height 20: Bottom 490, height becomes 20 - 10 -
                // 1 = 9, Bottom 479.
                if (dimension.Bottom >= booleanMap.GetLength(0))
                {
                    dimension.Height = dimension.Height - (dimension.Bottom - booleanMap.GetLength(0)) - 1;
                }

                if (dimension.Left < 0)
                {
                    dimension.X = 0;
                }

                if (dimension.Right >= booleanMap.GetLength(1))
                {
                    dimension.Width = dimension.Width - (dimension.Right - booleanMap.GetLength(1)) - 1;
                }

                // Dimensioning the map and booleanMap
                for (int i = dimension.X; i <= dimension.Right; i++)
                {
                    for (int j = dimension.Y; j <= dimension.Bottom; j++)
                    {
                        // booleanMap is indexed [y, x], so j, running over rows, comes first.
                        booleanMap[j, i] = false;
                    }
                }

                // Finds the tile holding the rectangle's top-left corner and the offset inside it;
                // with 64-pixel tiles, X 100 gives tile column 1 and offset 36.
                int mapLinePosition
                             = dimension.Y / tileHeight;
                int mapColumnPosition
                             = dimension.X / tileWidth;
                // Intra image jump
                int columnImagesIntraJump = dimension.X - tileWidth * mapColumnPosition;
                int lineImagesIntraJump = dimension.Y - tileHeight * mapLinePosition;

                /* Number of tiles to render */
                int columnImagesAmount
                   = (int)Math.Ceiling((float)(dimension.Width + columnImagesIntraJump) / tileWidth);
                // Tiles touched in each direction: width 40 with offset 36 spans ceil(76 / 64) = 2
                // tile columns.
                int lineImagesAmount
                   = (int)Math.Ceiling((float)(dimension.Height + lineImagesIntraJump) / tileHeight);

                // Rendering the backgrounds
                int backgroundXNotRenderedCounter = 0;  // Counts the width of the part of the background not rendered
                int backgroundYNotRenderedCounter = 0;  // Counts the height of the part of the background not rendered

                // Walks the touched tiles row by row; the NotRendered counters record how much of
                // the rectangle earlier tiles already covered.
                for (int i = 0; i < lineImagesAmount; i++)
                {
                    // A tile row fills up to tileHeight; the last one takes what is left plus 1,
                    // matching the inclusive Bottom used for booleanMap.
                    int renderedHeight = (i == 0 ? lineImagesIntraJump : 0) + dimension.Height
                                                - backgroundYNotRenderedCounter >= tileHeight
                                       ? tileHeight
                                       : (i == 0 ? lineImagesIntraJump : 0) + dimension.Height
                                                - backgroundYNotRenderedCounter + 1;

                    backgroundXNotRenderedCounter = 0;
                    for (int j = 0; j < columnImagesAmount; j++)
                    {
                        // The lock returns the tile's pixels indexed [row, column]; the texture
                        // must be unlocked before it is drawn again.
                        uint[,] data = (uint[,])mapSplitImages[mapLinePosition + i, mapColumnPosition + j].LockRectangle(
                                        typeof(uint), 0, LockFlags.DoNotWait | LockFlags.NoSystemLock, tileHeight, tileWidth);

                        #region [ Pan Asian Version ]
                        // Worked with X 100, width 40, 64-pixel tiles: tile 0 gets 36 + 40 = 76,
                        // capped to 64, so columns 36..63 (28 pixels); tile 1 gets 40 - 28 + 1 =
                        // 13, columns 0..12. The 41 pixels match the inclusive booleanMap loop.
                        int renderedWidth = (j == 0 ? columnImagesIntraJump : 0) + dimension.Width
                                                - backgroundXNotRenderedCounter >= tileWidth
                                       ? tileWidth
                                       : (j == 0 ? columnImagesIntraJump : 0) + dimension.Width
                                                - backgroundXNotRenderedCounter + 1;

                        // The same value GenerateBooleanMap and GenerateMask treat as empty, so
                        // the tile pixels agree with the cleared booleanMap cells.
                        const uint WHITE = 0x00ffffff;

                        for (int line = i == 0 ? lineImagesIntraJump : 0; line < renderedHeight; line++)
                        {
                            for (int col = j == 0 ? columnImagesIntraJump : 0; col < renderedWidth; col++)
                            {
                                data[line, col] = WHITE;
                            }
                        }

                        // Adds only the columns this tile covered, excluding the first tile's
                        // starting offset.
                        backgroundXNotRenderedCounter += renderedWidth
                            - (j == 0 ? columnImagesIntraJump : 0);

                        mapSplitImages[mapLinePosition + i, mapColumnPosition + j].UnlockRectangle(0);
                        #endregion [ Pan Asian Version ]
                    }
                    backgroundYNotRenderedCounter += renderedHeight
                        - (i == 0 ? lineImagesIntraJump : 0);
                }
            }

            // Each explosion centres Worm.ExplosionMask on the worm's collision box, crops it at
            // the map's far edges, and clears the pixels where the mask is false, both in
            // booleanMap and in the tiles.
            foreach(Worm worm in explodingWorms)
            {
                int explosionHeight = Worm.ExplosionMask.GetLength(0);
                int explosionWidth = Worm.ExplosionMask.GetLength(1);

                // Centring example: box X 100, width 10, mask width 40 gives 100 + 5 - 20 = 85.
                int explosionMapX = (int)(worm.CollisionBox.X + worm.CollisionBox.Width / 2 - explosionWidth / 2f);
                int explosionMapY = (int)(worm.CollisionBox.Y + worm.CollisionBox.Height * .5f - explosionHeight / 2f);

                if (explosionMapX < 0)
                {
                    explosionMapX = 0;
                }

                if (explosionMapY < 0)
                {
                    explosionMapY = 0;
                }

                // Crops at the map's far edge: map height 480, Y 460, mask height 40 leaves 20
                // rows.
                if (explosionMapY + explosionHeight > booleanMap.GetLength(0))
                {
                    explosionHeight = booleanMap.GetLength(0) - explosionMapY;
                }

                if (explosionMapX + explosionWidth > booleanMap.GetLength(1))
                {
                    explosionWidth = booleanMap.GetLength(1) - explosionMapX;
                }

                // Dimensioning the map and booleanMap
                for (int i = 0; i < explosionWidth; i++)
                {
                    for (int j = 0; j < explosionHeight; j++)
                    {
                        // A false mask cell comes from a deform-image pixel equal to the empty
                        // value; those cells are the ones cleared.
                        if (Worm.ExplosionMask[j, i] == false)
                        {
                            booleanMap[explosionMapY + j, explosionMapX + i] = false;
                        }
                    }
                }
                 
                int mapLinePosition
                             = explosionMapY / tileHeight;
                int mapColumnPosition
                             = explosionMapX / tileWidth;
                // Intra image jump
                int columnImagesIntraJump = explosionMapX - tileWidth * mapColumnPosition;
                int lineImagesIntraJump = explosionMapY - tileHeight * mapLinePosition;

                /* Number of tiles to render */
                int columnImagesAmount
                   = (int)Math.Ceiling((float)(explosionWidth + columnImagesIntraJump) / tileWidth);
                int lineImagesAmount
                   = (int)Math.Ceiling((float)(explosionHeight + lineImagesIntraJump) / tileHeight);

                // Rendering the backgrounds
                int backgroundXNotRenderedCounter = 0;
                int backgroundYNotRenderedCounter = 0;

                for (int i = 0; i < lineImagesAmount; i++)
                {
                    // Same tile walk as digging, but without the + 1, because the explosion size
                    // is a pixel count rather than an inclusive range.
                    int renderedHeight = (i == 0 ? lineImagesIntraJump : 0) + explosionHeight
                                                - backgroundYNotRenderedCounter >= tileHeight
                                       ? tileHeight
                                       : (i == 0 ? lineImagesIntraJump : 0) + explosionHeight
                                                - backgroundYNotRenderedCounter;

                    backgroundXNotRenderedCounter = 0;
                    for (int j = 0; j < columnImagesAmount; j++)
                    {
                        uint[,] data = (uint[,])mapSplitImages[mapLinePosition + i, mapColumnPosition + j].LockRectangle(
                                        typeof(uint), 0, LockFlags.DoNotWait | LockFlags.NoSystemLock, tileHeight, tileWidth);
                        
                        #region [ Pan Asian Version ]
                        int renderedWidth = (j == 0 ? columnImagesIntraJump : 0) + explosionWidth
                                                - backgroundXNotRenderedCounter >= tileWidth
                                       ? tileWidth
                                       : (j == 0 ? columnImagesIntraJump : 0) + explosionWidth
                                                - backgroundXNotRenderedCounter;

                        const uint WHITE = 0x00ffffff;

                        int actualFillingX = 0;
                        int actualFillingY = 0;
                        for (int line = i == 0 ? lineImagesIntraJump : 0; line < renderedHeight; line++)
                        {
                            actualFillingX = 0;
                            for (int col = j == 0 ? columnImagesIntraJump : 0; col < renderedWidth; col++)
                            {
                                // The counters give how many mask rows and columns earlier tiles
                                // used, and actualFilling the offset inside this tile, so each
                                // tile reads its own part of the mask; the column index advances
                                // after every pixel.
                                if (Worm.ExplosionMask[backgroundYNotRenderedCounter + actualFillingY,
                                                       backgroundXNotRenderedCounter + actualFillingX++] == false)
                                {
                                    data[line, col] = WHITE;
                                }
                            }
                            actualFillingY++;
                        }

                        backgroundXNotRenderedCounter += renderedWidth
                            - (j == 0 ? columnImagesIntraJump : 0);

                        mapSplitImages[mapLinePosition + i, mapColumnPosition + j].UnlockRectangle(0);
                        #endregion [ Pan Asian Version ]
                    }
                    backgroundYNotRenderedCounter += renderedHeight
                        - (i == 0 ? lineImagesIntraJump : 0);
                }
            }
            #endregion [ Updating each worm, handling collisions and dimensioning map goes here ]

            // Checking if we should pause

            StackUpdate toReturn = new StackUpdate();
            // By default the game screen stays on the stack with nothing pushed.
            toReturn.PopCurrentState = false;
            
            if (pauseScreen)
            {
                // Pushes the pause screen on top; PauseEffects records each sound's position and
                // wasPaused makes the next frame here restore them.
                toReturn.NewState = new PauseScreen(gameForm);
                pauseScreen = false;
                wasPaused = true;
                PauseEffects();
            }
            else if (levelMinimumGoal <= alreadySavedWorms || alreadySavedWorms + avaliableWorms < levelMinimumGoal) // Check if our level was concluded
            {
                // The level ends when the goal is met or can no longer be met: goal 5, saved 2,
                // available 2 gives 2 + 2 < 5, so it ends as a failure.
                toReturn.PopCurrentState = true;
                // levelCompleted tells the results screen whether the goal was reached.
                toReturn.NewState = new LevelCompletedScreen(gameForm, levelCompleted);
                levelCompleted = false;
            }
            // If there's more worms we do not leave the screen

            return toReturn;
        }

        // Pauses the effects
        private void PauseEffects()
        {
            // Records each worm's play position before stopping it; -1 marks a buffer that was not
            // playing, so RestoreEffects leaves it silent.
            foreach (Worm worm in worms)
            {
                // If it's playing, pause it
                if (worm.CurrentSoundBank != null && !worm.CurrentSoundBank.Disposed)
                {
                    worm.CurrentSoundBufferPos = -1;
                    if (worm.CurrentSoundBank.Status.Playing)
                    {
                        worm.CurrentSoundBufferPos = worm.CurrentSoundBank.PlayPosition;
                        worm.CurrentSoundBank.Stop();
                    }
                }
            }
        }

        // Restores the effects
        private void RestoreEffects()
        {
            foreach (Worm worm in worms)
            {
                // If it's not playing, restore it
                if (worm.CurrentSoundBank != null && !worm.CurrentSoundBank.Disposed)
                {
                    if (worm.CurrentSoundBufferPos != -1)
                    {
                        // Resumes from the recorded position with the same looping rule used when
                        // the sound was first started.
                        worm.CurrentSoundBank.SetCurrentPosition(worm.CurrentSoundBufferPos);
                        // Play the music

                        // This lines assure the drilling effect to have no pauses
                        if ( worm.CurrentSoundBankID == Worm.SoundBanksID.Blow ||
                            worm.CurrentSoundBankID == Worm.SoundBanksID.Drill)
                            worm.CurrentSoundBank.Play(0, BufferPlayFlags.Looping);
                        else
                            worm.CurrentSoundBank.Play(0, BufferPlayFlags.Default);
                    }
                }
            }
        }

        // Método pré-implementado responsável por renderizar os frames do jogo
        public override void OnRenderFrame(Microsoft.DirectX.Direct3D.Device graphicsDevice, float elapsedTime)
        {
            // Draw order: tiles, entrance, exit, dead worms, live worms and the bridge preview in
            // one sprite batch with the camera transform; then the highlight box and text; widgets
            // last, then Present.
            graphicsDevice.Clear(ClearFlags.Target, Color.Black, 0, 0);
            graphicsDevice.BeginScene();
            // Desabilitando o alpha blending do device
            graphicsDevice.SetRenderState(RenderStates.AlphaBlendEnable, false);

            graphicsDevice.TextureState[0].ColorArgument1 = TextureArgument.TextureColor;

            spriteBatch.Begin(SpriteFlags.DoNotSaveState | SpriteFlags.AlphaBlend);
            // Batch positions are given in world pixels; the camera transform moves them onto the
            // screen.
            spriteBatch.Transform = camera.TransformMatrix;

            #region[ Rendering background and map ]
            // i runs over columns and j over rows while the arrays are [row, column]; the bounds
            // come from BoundTiles and the upper ones are exclusive.
            for(int i = tileMinBoundColumnIndex; i < tileMaxBoundColumnIndex; i++)
            {
                for(int j = tileMinBoundRowIndex; j < tileMaxBoundRowIndex; j++)
                {
                    Vector3 position = new Vector3(i*tileWidth, j*tileHeight, 0);
                    // Rectangle.Empty draws the whole texture; the map tile is drawn after the
                    // background tile at the same spot, so it lies on top.
                    spriteBatch.Draw(backgroundSplitImages[j,i], Rectangle.Empty,
                                     Vector3.Empty, position, Color.White.ToArgb());
                    spriteBatch.Draw(mapSplitImages[j,i], Rectangle.Empty,
                                     Vector3.Empty, position, Color.White.ToArgb());
                }
            }
            #endregion [ Rendering background and map ]

            #region[ Rendering the entrance ]

            // Visibility is tested with the texture's size at its world position.
            SurfaceDescription surfaceDecription = entranceTexture.GetLevelDescription(0);
            if (camera.isVisible(entrance.Position.X, entrance.Position.Y,
                                 surfaceDecription.Width, surfaceDecription.Height))
            {
                entrance.Draw(spriteBatch, entranceTexture, Rectangle.Empty, Color.White);
            }

            #endregion [ Rendering the entrance]

            spriteBatch.Transform = camera.TransformMatrix;

            #region[ Rendering the exit ]

            surfaceDecription = exitTexture.GetLevelDescription(0);
            if (camera.isVisible(exit.Position.X, exit.Position.Y,
                                 surfaceDecription.Width, surfaceDecription.Height))
            {
                exit.Draw(spriteBatch, exitTexture, Rectangle.Empty, Color.White);
            }

            #endregion [ Rendering the exit]

            spriteBatch.Transform = camera.TransformMatrix;

            #region[ Rendering the worms ]

            // Dead worms are drawn first so live worms appear over them; within the live list
            // later entries land on top.
            foreach (Worm worm in deadWorms)
            {
                if (camera.isVisible(worm.Position.X, worm.Position.Y,
                                           worm.CellWidth, worm.CellHeight))
                {
                    worm.Draw(spriteBatch);
                    // Resetting the camera transform after each worm.Draw keeps any transform a
                    // draw leaves set from reaching the next sprite.
                    spriteBatch.Transform = camera.TransformMatrix;
                }
            }

            foreach (Worm worm in worms)
            {
                if (camera.isVisible(worm.Position.X, worm.Position.Y,
                                           worm.CellWidth, worm.CellHeight))
                {
                    worm.Draw(spriteBatch);
                    spriteBatch.Transform = camera.TransformMatrix;
                }
            }

            #endregion [ Rendering the worms ]
            spriteBatch.Transform = camera.TransformMatrix;

            #region [ Rendering the bridge ]

            // The preview shows only while Bridge is selected; adding camera.Position turns its
            // screen position into world space, which the camera transform maps back.
            if (actionPanel.ActualSelection == ActionID.Bridge)
            {
                Rectangle bridgeDrawRectangle = (currentBridgeType == BridgeType.Base ? baseBridgeDrawRectangle
                                                    : (currentBridgeType == BridgeType.Up) ? leftUpBridgeDrawRectangle
                                                                                           : leftDownBridgeDrawRectangle);
                spriteBatch.Draw(Worm.WormSpritesheet, bridgeDrawRectangle, Vector3.Empty,
                                 new Vector3(currentBridgePosition.X + camera.Position.X,
                                            currentBridgePosition.Y + camera.Position.Y, 0),
                                 bridgeWellPlaced
                                 ? goodBridgePlacementColor
                                 : badBridgePlacementColor);
            }
            #endregion [ Rendering the bridge ]

            // The highlight line and font render outside the batch, in screen coordinates.
            spriteBatch.End();

            #region [ Rendering the highlight box and associated text ]
            // Only live worms are searched; if the highlighted worm has died or left, no match is
            // found and nothing is drawn.
            if (highlightedWormID >= 0)
            {
                RectangleF highlightBox = RectangleF.Empty;
                String highlightText = null;
                foreach(Worm worm in worms)
                {
                    if(worm.ID == highlightedWormID)
                    {
                        highlightBox = worm.HighlightBox;
                        highlightText = worm.StateToString;
                        break;
                    }
                }
                if (highlightBox != RectangleF.Empty)
                {
                    // Converts the world-space highlight box to screen coordinates.
                    highlightBox.X -= camera.Position.X;
                    highlightBox.Y -= camera.Position.Y;
                    using (Line line = new Line(graphicsDevice))
                    {
                        line.Antialias = false;
                        line.Width = 1;

                        // Five points close the outline, each inset by the line width.
                        Vector2[] boxPoints = new Vector2[]
                                            {
                                                new Vector2(highlightBox.X + line.Width, highlightBox.Y + line.Width),
                                                new Vector2(highlightBox.Right - line.Width, highlightBox.Y + line.Width),
                                                new Vector2(highlightBox.Right - line.Width, highlightBox.Bottom - line.Width),
                                                new Vector2(highlightBox.X + line.Width, highlightBox.Bottom - line.Width),
                                                new Vector2(highlightBox.X + line.Width, highlightBox.Y + line.Width)
                                            };
                        line.Begin();
                        line.Draw(boxPoints, highlightColor);
                        line.End();
                    }

                    Worm.HighlightFont.ClearStrings();
                    // The text rectangle is centred under the box: for 8 characters at size 10, X
                    // = box.X - 40, Y = box.Bottom + 5, width 120, height 12.
                    Worm.HighlightFont.AddString(highlightText, new RectangleF(highlightBox.X - highlightText.Length * Worm.HighlightSize / 2f,
                                                                          highlightBox.Bottom + Worm.HighlightSize / 2f,
                                                                          highlightText.Length * Worm.HighlightSize * 1.5f,
                                    Worm.HighlightSize * 1.2f), BitmapFont.Align.Center, Worm.HighlightSize,
                                                                          highlightFontColor, true);

                    Worm.HighlightFont.Render(graphicsDevice);
                }
            }
            #endregion [ Rendering the highlight box and associated text ]

            // Rendering widgets
            gameInfoBox.Draw(graphicsDevice, spriteBatch);
            // Widgets are drawn after the world so they cover it.
            miniMap.Draw(graphicsDevice, spriteBatch);
            actionPanel.Draw(graphicsDevice, spriteBatch);

            graphicsDevice.EndScene();
            graphicsDevice.Present();
        }

        #endregion [ GameScreen virtual inherited functions ]

        #region[ Auxiliar functions ]
        /// <summary>
        /// Rebuilds booleanMap from scratch: the full pixel size is tile count times tile size,
        /// each tile is locked read-only, and each pixel is marked solid unless it equals the empty
        /// value.
        /// </summary>
        private void GenerateBooleanMap()
        {
            int fullWidth = mapSplitImages.GetLength(1) * tileWidth;
            int fullHeight = mapSplitImages.GetLength(0) * tileHeight;
            booleanMap = new bool[fullHeight, fullWidth];


            for (int i = 0; i < mapSplitImages.GetLength(0); i++)
			{
                for (int j = 0; j < mapSplitImages.GetLength(1); j++)
			    {
                    uint[,] data = (uint[,])mapSplitImages[i, j].LockRectangle(
                                    typeof(uint), 0, LockFlags.ReadOnly, tileHeight, tileWidth);

                    // Offsets of this tile's top-left pixel in whole-map coordinates.
                    int imageColumn = j * tileWidth;
                    int imageLine = i * tileHeight;

                    for (int ii = 0; ii < tileWidth; ii++)
                    {
                        for (int jj = 0; jj < tileHeight; jj++)
                        {
                            if (data[jj, ii] != 0x00ffffff)
                            {
                                booleanMap[imageLine + jj,
                                           imageColumn + ii] = true;
                            }
                            else
                            {
                                booleanMap[imageLine + jj,
                                           imageColumn + ii] = false;
                            }
                        }
                    }
                mapSplitImages[i, j].UnlockRectangle(0);
                }
            }
        }

        /// <summary>
        /// Locks the deform texture read-only and converts its whole area into a mask, indexed
        /// [row, column].
        /// </summary>
        private bool[,] GenerateExplosionMask(Texture deformMask, int width, int height)
        {
            uint[,] data = (uint[,])deformMask.LockRectangle(
                            typeof(uint), 0, LockFlags.ReadOnly, height, width);

            bool[,] explosionMask = GenerateMask(data, 0, 0, width, height);

            deformMask.UnlockRectangle(0);
            return explosionMask;
        }

        /// <summary>
        /// One read-only lock serves all three masks, each cut from its bridge draw rectangle.
        /// </summary>
        private void GenerateBridgeMasks(Texture spriteSheet, int width, int height)
        {
            uint[,] data = (uint[,])spriteSheet.LockRectangle(
                            typeof(uint), 0, LockFlags.ReadOnly, height, width);

            baseBridgeMask
                /* Measurements taken from the spritesheet */
                = GenerateMask(data, baseBridgeDrawRectangle.X, baseBridgeDrawRectangle.Y,
                                    baseBridgeDrawRectangle.Width, baseBridgeDrawRectangle.Height);

            leftUpBridgeMask
                /* Measurements taken from the spritesheet */
                = GenerateMask(data, leftUpBridgeDrawRectangle.X, leftUpBridgeDrawRectangle.Y,
                                    leftUpBridgeDrawRectangle.Width, leftUpBridgeDrawRectangle.Height);

            leftDownBridgeMask
                /* Measurements taken from the spritesheet */
                = GenerateMask(data, leftDownBridgeDrawRectangle.X, leftDownBridgeDrawRectangle.Y,
                                    leftDownBridgeDrawRectangle.Width, leftDownBridgeDrawRectangle.Height);

            spriteSheet.UnlockRectangle(0);
        }

        /// <summary>
        /// Produces a height x width mask indexed [row, column] from the region of data starting at
        /// (x, y); a new bool array starts all false, so only non-empty pixels are written.
        /// </summary>
        private bool[,] GenerateMask(uint[,] data, int x, int y, int width, int height)
        {
            bool[,] mask = new bool[height, width];
            for (int i = 0; i < width; i++)
            {
                for (int j = 0; j < height; j++)
                {
                    if (data[y + j, x + i] != 0x00ffffff)
                    {
                        mask[j, i] = true;
                    }
                }
            }
            return mask;
        }

        // Limita os tiles do background e do mapa a serem renderizados, otimizando o processo de renderização
        private void BoundTiles()
        {
            // Example: camera Y 100, 64-pixel tiles, 480-pixel screen: min row 1, max row 1 + 8 +
            // 1 = 10, cut to the row count if the grid has fewer rows; the render loop excludes
            // the max.
            tileMinBoundRowIndex = (int)(camera.Position.Y / tileHeight);
            tileMinBoundColumnIndex = (int)(camera.Position.X / tileWidth);
            tileMaxBoundRowIndex = tileMinBoundRowIndex 
                                    + (int)Math.Ceiling((float)camera.ScreenSize.Height / tileHeight) + 1;
            tileMaxBoundColumnIndex = tileMinBoundColumnIndex 
                                       + (int)Math.Ceiling((float)camera.ScreenSize.Width / tileWidth) + 1;

            // Ensuring that it's not bigger than the amount of tiles
            if(tileMaxBoundRowIndex >= backgroundSplitImages.GetLength(0))
            {
                tileMaxBoundRowIndex = backgroundSplitImages.GetLength(0);
            }

            if (tileMaxBoundColumnIndex >= backgroundSplitImages.GetLength(1))
            {
                tileMaxBoundColumnIndex = backgroundSplitImages.GetLength(1);
            }
        }
        #endregion[ Auxiliar functions ]

        #region[ Mouse and keyboard methods ]
        /// <summary>
        /// The first matching binding wins; keys come from gameForm.GameKeysMap, so bindings can
        /// change. Camera keys move 6 pixels, then recompute the visible tiles and shift the
        /// minimap view by the same amount so both stay in step.
        /// </summary>
        public override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == gameForm.GameKeysMap[(int)ControlMappingIndex.ToggleMinimap])
            {
                miniMap.Visible = !miniMap.Visible;
            }
            else
            {
                if (e.KeyCode == gameForm.GameKeysMap[(int)ControlMappingIndex.ToggleLevelInfo])
                {
                    gameInfoBox.Visible = !gameInfoBox.Visible;
                }
                else
                {
                    if (e.KeyCode == gameForm.GameKeysMap[(int)ControlMappingIndex.ToggleActionPanel])
                    {
                        actionPanel.Visible = !actionPanel.Visible;
                    }
                    else
                    {
                        // Only sets the flag; the next OnGameProcessing pushes the pause screen.
                        if (e.KeyCode == gameForm.GameKeysMap[(int)ControlMappingIndex.Pause])
                        {
                            // Toggle pause
                            pauseScreen = true;
                        }
                        else
                        {
                            if (e.KeyCode == gameForm.GameKeysMap[(int)ControlMappingIndex.CameraUp])
                            {
                                camera.MoveOnYAxis(-6);
                                BoundTiles();
                                miniMap.translateView(0, -6);
                            }
                            else
                            {
                                if (e.KeyCode == gameForm.GameKeysMap[(int)ControlMappingIndex.CameraDown])
                                {
                                    camera.MoveOnYAxis(6);
                                    BoundTiles();
                                    miniMap.translateView(0, 6);
                                }
                                else
                                {
                                    if (e.KeyCode == gameForm.GameKeysMap[(int)ControlMappingIndex.CameraRight])
                                    {
                                        camera.MoveOnXAxis(6);
                                        BoundTiles();
                                        miniMap.translateView(6, 0);
                                    }
                                    else
                                    {
                                        if(e.KeyCode == gameForm.GameKeysMap[(int)ControlMappingIndex.CameraLeft])
                                        {
                                            camera.MoveOnXAxis(-6);
                                            BoundTiles();
                                            miniMap.translateView(-6, 0);
                                        }
                                        else
                                        {
                                            if (e.KeyCode == gameForm.GameKeysMap[(int)ControlMappingIndex.Blow])
                                            {
                                                actionPanel.ActualSelection = ActionID.Blow;
                                            }
                                            else
                                            {
                                                if (e.KeyCode == gameForm.GameKeysMap[(int)ControlMappingIndex.Bridge])
                                                {
                                                    actionPanel.ActualSelection = ActionID.Bridge;
                                                }
                                                else
                                                {
                                                    if(e.KeyCode == gameForm.GameKeysMap[(int)ControlMappingIndex.Drill])
                                                    {
                                                        actionPanel.ActualSelection = ActionID.Drill;
                                                    }
                                                    else
                                                    {
                                                        if (e.KeyCode == gameForm.GameKeysMap[(int)ControlMappingIndex.Explode])
                                                        {
                                                            actionPanel.ActualSelection = ActionID.Explode;
                                                        }
                                                        else
                                                        {
                                                            if (e.KeyCode == gameForm.GameKeysMap[(int)ControlMappingIndex.Parachute])
                                                            {
                                                                actionPanel.ActualSelection = ActionID.Parachute;
                                                            }
                                                            else
                                                            {
                                                                if (e.KeyCode == gameForm.GameKeysMap[(int)ControlMappingIndex.Stop])
                                                                {
                                                                    actionPanel.ActualSelection = ActionID.Stop;
                                                                }
                                                                else
                                                                {
                                                                    if(e.KeyCode == gameForm.GameKeysMap[(int)ControlMappingIndex.BridgeType])
                                                                    {
                                                                        if (actionPanel.ActualSelection == ActionID.Bridge)
                                                                        {
                                                                            // Steps Base, Up, Down and back to Base, only while
                                                                            // Bridge is the selected action.
                                                                            UpdateBridgeType(
                                                                                (BridgeType)(((int)currentBridgeType + 1) % 3));
                                                                        }
                                                                    }


                                                                    else
                                                                    {
                                                                        // Stopping also clears musicOn, otherwise the
                                                                        // per-frame restart would replay it; pressing while
                                                                        // stopped only allows the restart on the next frame.
                                                                        if (e.KeyCode == gameForm.GameKeysMap[(int)ControlMappingIndex.MusicOnOff])
                                                                        {
                                                                            if (backgroundMusic != null && !backgroundMusic.Disposed)
                                                                            {
                                                                                if (backgroundMusic.Status.Playing)
                                                                                {
                                                                                    backgroundMusic.Stop();
                                                                                    musicOn = false;
                                                                                }
                                                                                else
                                                                                {
                                                                                    musicOn = true;
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        public override void OnKeyUp(KeyEventArgs e)
        {
            // Nothing
        }

        public override void OnMouseDown(MouseEventArgs e)
        {
            // This if has no braces, so the whole if/else below is its body: bridge placement and
            // worm selection happen only when no widget handled the click.
            if(!actionPanel.OnMouseDown(e) 
                && !miniMap.OnMouseDown(e) 
                    && !gameInfoBox.OnMouseDown(e))

            if (actionPanel.ActualSelection == ActionID.Bridge)
            {
                // Half the bridge size centres it on the cursor: Base is 43x6, so halves 21 and 3,
                // and a click at (200, 100) puts the corner at (179, 97).
                int width = 
                            ((currentBridgeType == BridgeType.Base) ? baseBridgeDrawRectangle.Width
                         : ((currentBridgeType == BridgeType.Up) ? leftUpBridgeDrawRectangle.Width
                                                                 : leftDownBridgeDrawRectangle.Width))
                            / 2;
                    
                int height = 
                            ((currentBridgeType == BridgeType.Base) ? baseBridgeDrawRectangle.Height
                         : ((currentBridgeType == BridgeType.Up) ? leftUpBridgeDrawRectangle.Height
                                                                 : leftDownBridgeDrawRectangle.Height))
                            / 2;


                currentBridgePosition = new Point(e.X - width,
                                                  e.Y - height);
                PlaceBridge();
            }
            else
            {
                // Worm selection needs the left button; the bridge branch above accepts any
                // button.
                if (e.Button == MouseButtons.Left)
                {
                    highlightedWormID = -1;
                    Worm selectedWorm = null;

                    // Picks the first worm in list order whose highlight box, shifted to screen
                    // coordinates, contains the click.
                    foreach (Worm worm in worms)
                    {
                        RectangleF highlightBox = worm.HighlightBox;
                        highlightBox.X -= camera.Position.X;
                        highlightBox.Y -= camera.Position.Y;
                        if (highlightBox.Contains(e.Location))
                        {
                            highlightedWormID = worm.ID;
                            selectedWorm = worm;
                            // setAction decides whether the worm accepts the action; the action
                            // panel is told of the use only when it does.
                            if (worm.setAction(actionPanel.ActualSelection))
                            {
                                if (actionPanel.ActualSelection == ActionID.Stop)
                                {
                                    // Registered stoppers are passed to every worm update from
                                    // then on.
                                    stoppers.Add(worm);
                                }
                                actionPanel.UpdateAvaliableActions(actionPanel.ActualSelection, false);
                            }
                            break;
                        }
                        if (highlightedWormID != -1)
                        {
                            worms.Remove(selectedWorm);
                            worms.Insert(worms.Count, selectedWorm);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Wheel up moves to the next bridge type and wheel down to the previous one, wrapping at
        /// both ends: Down plus one gives Base, Base minus one gives Down.
        /// </summary>
        public override void OnMouseWheel(MouseEventArgs e)
        {
            if (actionPanel.ActualSelection == ActionID.Bridge)
            {
                int delta = e.Delta > 0 ? 1 : -1;

                int newBridgeType = (int)currentBridgeType + delta;

                BridgeType bridgeType;
                if (newBridgeType < 0)
                {
                    bridgeType = BridgeType.Down;
                }
                else if (newBridgeType > (int)BridgeType.Down)
                {
                    bridgeType = BridgeType.Base;
                }
                else
                {
                    bridgeType = (BridgeType)newBridgeType;
                }

                UpdateBridgeType(bridgeType);
            }
        }

        public override void OnMouseMove(MouseEventArgs e)
        {
            mousePos.X = e.Location.X;
            mousePos.Y = e.Location.Y;

            // Widgets get the move first; the game only reacts when none of them handled it.
            if(!actionPanel.OnMouseMove(e)
                && !miniMap.OnMouseMove(e)
                    && !gameInfoBox.OnMouseMove(e))
            {
                if (actionPanel.ActualSelection == ActionID.Bridge)
                {
                    int width = 
                          ((currentBridgeType == BridgeType.Base) ? baseBridgeDrawRectangle.Width
                           : ((currentBridgeType == BridgeType.Up) ? leftUpBridgeDrawRectangle.Width
                                                                    : leftDownBridgeDrawRectangle.Width))
                          / 2;
                    
                    int height = 
                          ((currentBridgeType == BridgeType.Base) ? baseBridgeDrawRectangle.Height
                           : ((currentBridgeType == BridgeType.Up) ? leftUpBridgeDrawRectangle.Height
                                                                    : leftDownBridgeDrawRectangle.Height))
                          / 2;

                    currentBridgePosition = new Point(e.X - width,
                                                 e.Y - height);
                    // Re-checked on every move so the preview tint follows the cursor.
                    CheckBridgePosition();
                }
                else
                {
                    // Hovering selects the first worm whose screen-space highlight box contains
                    // the cursor, or none.
                    highlightedWormID = -1;
                    Worm selectedWorm = null;
                    foreach (Worm worm in worms)
                    {
                        RectangleF highlightBox = worm.HighlightBox;
                        highlightBox.X -= camera.Position.X;
                        highlightBox.Y -= camera.Position.Y;
                        if(highlightBox.Contains(e.Location))
                        {
                            highlightedWormID = worm.ID;
                            selectedWorm = worm;
                            break;
                        }
                    }
                    if(highlightedWormID != -1)
                    {
                        // Moving the hovered worm to the end of the list makes it draw last, on
                        // top of others.
                        worms.Remove(selectedWorm);
                        worms.Insert(worms.Count, selectedWorm);
                    }
                }
            }
        }
        public override void OnMouseUp(MouseEventArgs e)
        {
            // Every widget gets the release, whether or not it handled the press.
            actionPanel.OnMouseUp(e);
            miniMap.OnMouseUp(e);
            gameInfoBox.OnMouseUp(e);
        }
        #endregion[Mouse and keyboard methods]

        #region [ Bridge manipulation functions ]

        /// <summary>
        /// Switching type keeps the preview's centre in place: Base to Up shifts the corner by (21
        /// - 22, 3 - 8) = (-1, -5).
        /// </summary>
        private void UpdateBridgeType(BridgeType newBridgeType)
        {
            if (newBridgeType != currentBridgeType)
            {

                int oldWidth = ((currentBridgeType == BridgeType.Base) ? baseBridgeDrawRectangle.Width
                                : ((currentBridgeType == BridgeType.Up) ? leftUpBridgeDrawRectangle.Width
                                                                        : leftDownBridgeDrawRectangle.Width))
                                  / 2;
                int oldHeight = ((currentBridgeType == BridgeType.Base) ? baseBridgeDrawRectangle.Height
                                : ((currentBridgeType == BridgeType.Up) ? leftUpBridgeDrawRectangle.Height
                                                                        : leftDownBridgeDrawRectangle.Height))
                                  / 2;

                // Must be assigned between the old and new size reads.
                currentBridgeType = newBridgeType;

                int newWidth = ((currentBridgeType == BridgeType.Base) ? baseBridgeDrawRectangle.Width
                                : ((currentBridgeType == BridgeType.Up) ? leftUpBridgeDrawRectangle.Width
                                                                        : leftDownBridgeDrawRectangle.Width))
                                  / 2;
                int newHeight = ((currentBridgeType == BridgeType.Base) ? baseBridgeDrawRectangle.Height
                                : ((currentBridgeType == BridgeType.Up) ? leftUpBridgeDrawRectangle.Height
                                                                        : leftDownBridgeDrawRectangle.Height))
                                  / 2;


                currentBridgePosition = new Point(currentBridgePosition.X + oldWidth - newWidth,
                                                  currentBridgePosition.Y + oldHeight - newHeight);
                CheckBridgePosition();
            }
        }
        
        /// <summary>
        /// Sets bridgeWellPlaced for the preview at currentBridgePosition converted to world space.
        /// It fails if the rectangle leaves the map, touching the right or bottom edge included, or
        /// if any mask pixel lands inside the entrance or exit hit box, a live worm's collision
        /// box, or solid terrain. Coarse rectangle tests decide whether each per-pixel scan runs.
        /// </summary>
        private void CheckBridgePosition()
        {
            // The conditions are ordered differently from Render, but each type maps to the same
            // rectangle.
            Rectangle rectOfDrawData = (currentBridgeType == BridgeType.Base ? baseBridgeDrawRectangle
                                                   : currentBridgeType == BridgeType.Down ? leftDownBridgeDrawRectangle
                                                                                      : leftUpBridgeDrawRectangle);

            // Passing this test keeps every posY + j and posX + i used below inside booleanMap.
            if(currentBridgePosition.X + camera.Position.X + rectOfDrawData.Width >= booleanMap.GetLength(1) ||
               currentBridgePosition.X + camera.Position.X < 0 ||
               currentBridgePosition.Y + camera.Position.Y + rectOfDrawData.Height >= booleanMap.GetLength(0) ||
               currentBridgePosition.Y + camera.Position.Y < 0)
            {
                bridgeWellPlaced = false;
            }
            else
            {
                // Hit boxes have fixed sizes anchored at the sprite's top-left (Position minus
                // Pivot), not sizes taken from the textures.
                RectangleF entranceHitBox       
                        = new RectangleF(entrance.XPosition - entrance.Pivot.X + 2, 
                                      entrance.YPosition - entrance.Pivot.Y, 62, 28);

                RectangleF exitHitBox           = new RectangleF(
                                                                    exit.XPosition - exit.Pivot.X + 1,
                                                                    exit.YPosition - exit.Pivot.Y + 1,
                                                                    62,
                                                                    63);

                // In the Sci-Fi style the exit box is narrowed by 2 pixels on each side.
                if(levelStyle == LevelStyle.Sci_Fi)
                {
                    exitHitBox.X += 2;
                    exitHitBox.Width -= 4;
                }

                
                // Assumed good until one of the checks below fails.
                bridgeWellPlaced = true;

                bool[,] currentBridgeMask
                                    = (currentBridgeType == BridgeType.Base ? baseBridgeMask
                                                   : currentBridgeType == BridgeType.Down ? leftDownBridgeMask
                                                                                          : leftUpBridgeMask);


                int posX = (int)(currentBridgePosition.X + camera.Position.X);
                int posY = (int)(currentBridgePosition.Y + camera.Position.Y);

                // Checking the collision box
                bool entranceCollision = (posX + rectOfDrawData.Width >= entranceHitBox.X && posX <= entranceHitBox.Right) ||
                                       (posY + rectOfDrawData.Height >= entranceHitBox.X && posY <= entranceHitBox.Bottom);

                bool exitCollision = (posX + rectOfDrawData.Width >= exitHitBox.X && posX <= exitHitBox.Right) ||
                                       (posY + rectOfDrawData.Height >= exitHitBox.X && posY <= exitHitBox.Bottom);

                if (entranceCollision || exitCollision)
                {
                    for (int i = 0; i < currentBridgeMask.GetLength(1); i++)
                    {
                        for (int j = 0; j < currentBridgeMask.GetLength(0); j++)
                        {
                            if (currentBridgeMask[j, i] == true)
                            {
                                PointF maskPoint = new PointF(posX + i, posY + j);

                                if (entranceCollision && entranceHitBox.Contains(maskPoint) ||
                                    exitCollision && exitHitBox.Contains(maskPoint))
                                {
                                    bridgeWellPlaced = false;
                                    break;
                                }
                            }
                        }
                        // The inner break leaves only the row loop; this check leaves the column
                        // loop too.
                        if (!bridgeWellPlaced)
                        {
                            break;
                        }
                    }
                }

                // Checking collision with worms
                if (bridgeWellPlaced)
                {
                    // Only live worms are tested; dead worms do not block a bridge.
                    foreach (Worm worm in worms)
                    {
                        RectangleF wormHitBox = worm.CollisionBox;
                        if (wormHitBox.Right >= posX && wormHitBox.X <= posX + rectOfDrawData.Width ||
                            wormHitBox.Bottom >= posY && wormHitBox.Y <= posY + rectOfDrawData.Height)
                        {
                            for (int i = 0; i < currentBridgeMask.GetLength(1); i++)
                            {
                                for (int j = 0; j < currentBridgeMask.GetLength(0); j++)
                                {
                                    if (currentBridgeMask[j, i] == true)
                                    {
                                        PointF maskPoint = new PointF(posX + i, posY + j);

                                        if (wormHitBox.Contains(maskPoint))
                                        {
                                            bridgeWellPlaced = false;
                                            break;
                                        }
                                    }
                                }
                                if (!bridgeWellPlaced)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }

                // Checking collision with map
                if (bridgeWellPlaced)
                {
                    for (int i = 0; i < currentBridgeMask.GetLength(1); i++)
                    {
                        for (int j = 0; j < currentBridgeMask.GetLength(0); j++)
                        {
                            // Any bridge pixel over solid terrain rejects the placement.
                            if (currentBridgeMask[j, i] == true && booleanMap[posY + j, posX + i] == true)
                            {
                                bridgeWellPlaced = false;
                                break;
                            }
                        }
                        if (!bridgeWellPlaced)
                        {
                            break;
                        }
                    }
                }
            }
                
        }

        /// <summary>
        /// Re-checks the position, may dock the bridge, then marks its mask pixels solid in
        /// booleanMap, copies its spritesheet pixels into the map tiles it covers, and reports the
        /// use to the action panel.
        /// </summary>
        private void PlaceBridge()
        {
            CheckBridgePosition();
            if (bridgeWellPlaced)
            {
              
                // Dock
                if(bridgeWellPlaced)
                {
                    // Docking runs before posX and posY are computed because it may move the
                    // bridge down.
                    DockBridge();
                }
                
                bool[,] currentBridgeMask 
                                    = (currentBridgeType == BridgeType.Base ? baseBridgeMask
                                                   : currentBridgeType == BridgeType.Down ? leftDownBridgeMask
                                                                                          : leftUpBridgeMask);


                int posX = (int)(currentBridgePosition.X + camera.Position.X);
                int posY = (int)(currentBridgePosition.Y + camera.Position.Y);

                // Marking the map
                for (int i = 0; i < currentBridgeMask.GetLength(1); i++)
                {
                    for (int j = 0; j < currentBridgeMask.GetLength(0); j++)
                    {
                        if (currentBridgeMask[j, i] == true)
                        {
                            booleanMap[posY + j, posX + i] = true;
                        }
                    }
                }

                // Same tile walk as digging: the tile holding the bridge's top-left and the offset
                // inside it.
                int topTileImageIndex = posY / tileHeight;
                int leftTileImageIndex = posX / tileWidth;
                int imageTopJump = posY - tileHeight * topTileImageIndex;
                int imageLeftJump = posX - tileWidth * leftTileImageIndex;

                Rectangle currentBridgeRenderRectangle
                                      = (currentBridgeType == BridgeType.Base ? baseBridgeDrawRectangle
                                      : currentBridgeType == BridgeType.Down ? leftDownBridgeDrawRectangle
                                                                            : leftUpBridgeDrawRectangle);

                // The whole sheet is locked read-only once and unlocked after all tiles are
                // written.
                uint[,] spritesheetData = (uint[,])Worm.WormSpritesheet.LockRectangle(
                                  typeof(uint), 0, LockFlags.ReadOnly, spritesheetHeight, spritesheetWidth);

                int amountOfMapTilesToModifyWidth
                   = (int)Math.Ceiling((float)(currentBridgeRenderRectangle.Width + imageLeftJump) / tileWidth);
                int amountOfMapTilesToModifyHeight
                   = (int)Math.Ceiling((float)(currentBridgeRenderRectangle.Height + imageTopJump) / tileHeight);

                int notModifiedImageWidthCounter = 0;
                
                int heightNotRenderedCounter = 0;
                for (int i = 0; i < amountOfMapTilesToModifyHeight; i++)
                {
                    // Exclusive ranges here, since the bridge size is a pixel count.
                    int renderedHeight = (i == 0 ? imageTopJump : 0) + currentBridgeRenderRectangle.Height
                                          - heightNotRenderedCounter >= tileHeight
                                       ? tileHeight
                                       : (i == 0 ? imageTopJump : 0) +currentBridgeRenderRectangle.Height
                                                   - heightNotRenderedCounter;

                    notModifiedImageWidthCounter = 0;
                    for (int j = 0; j < amountOfMapTilesToModifyWidth; j++)
                    {
                        uint[,] tileData = (uint[,])mapSplitImages[topTileImageIndex + i, leftTileImageIndex + j]
                            .LockRectangle(typeof(uint), 0, LockFlags.DoNotWait | LockFlags.NoSystemLock, tileHeight, tileWidth);

                        #region [ Pan Asian Version ]
                        int renderedWidth = (j == 0 ? imageLeftJump : 0) + currentBridgeRenderRectangle.Width
                                                - notModifiedImageWidthCounter >= tileWidth
                                       ? tileWidth
                                       : (j == 0 ? imageLeftJump : 0) + currentBridgeRenderRectangle.Width
                                                - notModifiedImageWidthCounter;

                        int actualFillingX = 0;
                        int actualFillingY = 0;
                        for (int line = i == 0 ? imageTopJump : 0; line < renderedHeight ; line++)
			            {
                            actualFillingX = 0;
                            for (int col = j == 0 ? imageLeftJump : 0; col < renderedWidth ; col++)
                            {
                                if (currentBridgeMask[
                                                          actualFillingY + heightNotRenderedCounter,
                                                          actualFillingX + notModifiedImageWidthCounter] == true)
                                {
                                    // Copies the spritesheet pixel at the same offset within the
                                    // bridge rectangle, only where the mask marks a bridge pixel.
                                    tileData[line, col] = spritesheetData[ 
                                                                currentBridgeRenderRectangle.Y + 
                                                                actualFillingY + heightNotRenderedCounter,
                                                                currentBridgeRenderRectangle.X +
                                                                actualFillingX + notModifiedImageWidthCounter
                                                           ];
                                }
                                actualFillingX++;
                            }
                            actualFillingY++;
                        }

                        notModifiedImageWidthCounter += renderedWidth
                            - (j == 0 ? imageLeftJump : 0);

                        mapSplitImages[topTileImageIndex + i, leftTileImageIndex + j].UnlockRectangle(0);
                            #endregion [ Pan Asian Version ]
                    }
                    heightNotRenderedCounter += renderedHeight
                        - (i == 0 ? imageTopJump : 0);
                }

                actionPanel.UpdateAvaliableActions(ActionID.Bridge, false);
                // Reset so the preview shows the bad tint until the next check.
                bridgeWellPlaced = false;

                Worm.WormSpritesheet.UnlockRectangle(0);
            }
        }

        /// <summary>
        /// Looks up to five rows below the bridge's bottom row for solid terrain and moves the
        /// bridge down onto it when the gap is 2 to 4 rows. Base probes its left edge, then one
        /// past its right edge; Up probes only the left edge; Down only one past the right edge.
        /// </summary>
        private void DockBridge()
        {
            int posX = (int)(currentBridgePosition.X + camera.Position.X);
            int posY = (int)(currentBridgePosition.Y + camera.Position.Y);

            int j = 0;
			Rectangle currentBridgeRenderRectangle
                                      = (currentBridgeType == BridgeType.Base ? baseBridgeDrawRectangle
                                      : currentBridgeType == BridgeType.Down ? leftDownBridgeDrawRectangle
                                                                            : leftUpBridgeDrawRectangle);
            int x = posX + (currentBridgeType == BridgeType.Down 
                            ? currentBridgeRenderRectangle.Width : 0);
            int dockPointAmount = currentBridgeType == BridgeType.Base ? 2 : 1;
            // Bottom row of the bridge in world pixels.
            int lastPoint = posY + currentBridgeRenderRectangle.Height - 1;
            for (int k = dockPointAmount; k > 0; k--)
			{
                // j stops at the first solid row, or ends at 5 when none is found.
                for (j = 0; j < 5; j++)
                {
                    if (lastPoint + j < booleanMap.GetLength(0) && booleanMap[lastPoint + j, x] == true)
                    {
                       break;
                    }
                }

                // Example: Base at posY 100, height 6, so the bottom row is 105; first solid at
                // 107 gives j = 2 and a 2-pixel drop. j of 0, 1 or 5 tries the next column without
                // moving.
                if (j > 1 && j < 5)
                {
                    currentBridgePosition.Y += j;
                    return;
                }
                else
                {
                    x += currentBridgeRenderRectangle.Width;
                }
			}
        }
        #endregion [ Bridge manipulation functions ]

        #region[ Widgets methods ]

        /// <summary>
        /// Only the minimap is handled: its data is a Point holding the new camera position, after
        /// which the visible tile range is recomputed.
        /// </summary>
        public override void OnWidget(int widgetID, object data)
        {
            if(widgetID == (int)WidgetID.MinimapId)
            {
                camera.Position = new Vector2(((Point)data).X, ((Point)data).Y);
                BoundTiles();
            }
        }

        #endregion[ Widgets methods ]

        #region [ Level loading ]

        public override void Initialize()
        {
            // Creates the highlight font, camera and widgets from level data the constructor
            // loaded; skipped when preloaded is set so existing objects are kept.
            if (!preloaded)
            {
                IConfigSource source = Wormings.Settings;
                source.ExpandKeyValues();

                Worm.HighlightFont = new BitmapFont(source.Configs["Animations"].Get("HighlightFontFile"),
                source.Configs["Animations"].Get("HighlightFontTexture"));
                Worm.HighlightSize = source.Configs["Animations"].GetInt("HighlightFontSize");

                // Carrega o camera
                camera = new Camera();
                // Remaining worms start at 0; spawning raises the count.
                gameInfoBox = new GameInfoBox(this, (int)WidgetID.GameInfoBoxId, new Point(0, 0), title,
                    0, levelMinimumGoal, gameForm.ScreenSize);

                // Cria o minimapa
                miniMap = new Minimap(this, (int)WidgetID.MinimapId, new System.Drawing.Point(gameForm.ScreenSize.Width,
                               gameForm.ScreenSize.Height), tilesRootPath + "/mini.png",
                                                    new Size(mapSplitImages.GetLength(1) * tileWidth,
                                                                  mapSplitImages.GetLength(0) * tileHeight));

                actionPanel = new ActionPanel(this, (int)WidgetID.ActionPanelId, new Point(0, gameForm.ScreenSize.Height),
                                                2, avaliableActions, gameForm.ScreenSize);
            }
        }

        /// <summary>
        /// Reads the level ini for title, style, map and tile size, tile path, goal, worm count,
        /// entrance and exit positions, and action counts.
        /// </summary>
        private void LoadLevel()
        {
            IConfigSource source = new IniConfigSource(levelDesc);

            title = source.Configs["LevelDescription"].Get("LevelTitle"); // Taking the level title

            // This local shadows the field; "Classic" and "Sci-Fi" map to their styles, and any
            // other value to Inferno.
            string levelStyle = source.Configs["LevelDescription"].Get("LevelStyle");
            if (levelStyle.Equals("Classic"))
            {
                this.levelStyle = LevelStyle.Classic;
            }
            else
            {
                if (levelStyle.Equals("Sci-Fi"))
                {
                    this.levelStyle = LevelStyle.Sci_Fi;
                }
                else
                {
                    this.levelStyle = LevelStyle.Inferno;
                }
            }

            // Taking the map dimensions
            int mapWidth = source.Configs["LevelDescription"].GetInt("MapWidth");
            int mapHeight = source.Configs["LevelDescription"].GetInt("MapHeight");
            
            // Taking the tile dimensions
            tileWidth = source.Configs["LevelDescription"].GetInt("TileWidth");
            tileHeight = source.Configs["LevelDescription"].GetInt("TileHeight");

            // Image quantities
            int columnsImageAmount = mapWidth / tileWidth;
            // Integer division: a 1000-pixel map with 64-pixel tiles gives 15 columns, and the
            // remaining 40 pixels are not loaded.
            int linesImageAmount = mapHeight / tileHeight;

            // Initializing our matrices
            backgroundSplitImages = new Texture[linesImageAmount, columnsImageAmount];
            mapSplitImages = new Texture[linesImageAmount, columnsImageAmount];

            // Smaller parts of our background and map images
            tilesRootPath = source.Configs["LevelDescription"].Get("TilesRootPath");

            levelMinimumGoal = source.Configs["LevelDescription"].GetInt("LevelMinimumGoal");

            // Taking the worm quantity
            avaliableWorms = source.Configs["LevelDescription"].GetInt("AvaliableWorms");
            // Every available worm is spawned over the level, one per creation period.
            wormsToBeCreated = avaliableWorms;
            createdWorms = 0;
            worms = new List<Worm>(avaliableWorms);
            stoppers = new List<Worm>();
            deadWorms = new List<Worm>();

            entrance = new StaticSprite();
            entrance.Position           = new Vector2(source.Configs["LevelDescription"].GetInt("EntranceX"),
                                                   source.Configs["LevelDescription"].GetInt("EntranceY"));

            exit = new StaticSprite();
            exit.Position               = new Vector2(source.Configs["LevelDescription"].GetInt("ExitX"),
                                                   source.Configs["LevelDescription"].GetInt("ExitY"));

            // Counts are stored at the ActionID index in the array sized by Worm.AvaliableActions.
            avaliableActions[(int)ActionID.Drill] = source.Configs["Actions"].GetInt("Drill");
            avaliableActions[(int)ActionID.Bridge] = source.Configs["Actions"].GetInt("Bridge");
            avaliableActions[(int)ActionID.Blow] = source.Configs["Actions"].GetInt("Blow");
            avaliableActions[(int)ActionID.Stop] = source.Configs["Actions"].GetInt("Stop");
            avaliableActions[(int)ActionID.Explode] = source.Configs["Actions"].GetInt("Explode");
            avaliableActions[(int)ActionID.Parachute] = source.Configs["Actions"].GetInt("Parachute");
        }
        
        #endregion [ Level loading ]
    }
}

namespace TheWormings
{
    /// <summary>
    /// Indices of the game key map (Wormings.GameKeysMap), one for each entry of the key-map ini.
    /// </summary>
    public enum ControlMappingIndex
    {
        Pause = 0,
        ToggleActionPanel,
        ToggleLevelInfo,
        ToggleMinimap,
        CameraDown,
        CameraRight,
        CameraLeft,
        CameraUp,
        Blow,
        Drill,
        Stop,
        Bridge,
        BridgeType,
        Explode,
        Parachute,
        MusicOnOff
    }
}

namespace StartlePPI.Video
{
    /// <summary>
    /// Access of the video part to the cubicles' idle infrared and visible lights, given by the
    /// main window (percentages 0–100, cubicles 0–3).
    /// </summary>
    public interface ICubicleLights
    {
        bool IsRunActive { get; }

        bool IsCubicleConnected(int cubicle);

        int GetBoardIrDefault(int cubicle);

        void GetLights(int cubicle, out int irPct, out int visPct);

        void SetLights(int cubicle, int irPct, int visPct);
    }
}

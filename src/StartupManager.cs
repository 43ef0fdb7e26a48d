namespace Revv
{
    public sealed class StartupEntry
    {
        public string Name;          // the Run value or shortcut name
        public string ExePath;
        public string Label, What, Recommendation;
        public Kind Kind;
        public bool Enabled;
        public bool NeedsAdmin;      // Run key under HKLM, or a folder in ProgramData
        public bool Broken;          // enabled, but the file it launches is gone
        public bool RecommendOff;    // suggested to switch off
        public string ApprovedSub;   // the StartupApproved key that holds its on/off value
    }
}

namespace vs.com.galretro.pam.nivs
{
    /// <summary>
    /// The picture sizes ImageFileMaker builds: MAIN is 704x576, SUB is 352x288.
    /// </summary>
    public enum ImageType
    {
        MAIN,
        SUB
    }
}

/*
 * Contract for fetching a current picture as bytes, given a monitor identifier and type.
 */
namespace vs.com.galretro.pam.nivs.itf
{
    public interface ISMP_iVR
    {
        byte[] getCurrentPic(string monitorUnicode, string type);
    }
}

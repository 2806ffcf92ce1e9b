/*
 * Declares the SecurityLayer class in FileServer; it has no members.
 */
using System.Web;

namespace FileServer
{
    public class SecurityLayer
    {

    }
}

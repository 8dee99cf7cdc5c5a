/*
 * Plain holder for a proxy's host name and port.
 */
namespace LantaLia
{
  public class Proxy
  {
    public string Host;
    public int Port;
  }
}

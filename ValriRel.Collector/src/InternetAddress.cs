/*
 * Decides whether an IPv4 or IPv6 address counts as public Internet by rejecting private,
 * loopback, link-local, multicast, documentation and other special blocks. IPv4-mapped and
 * 64:ff9b::/96 addresses are judged by their embedded IPv4 address.
 */
using System.Net;using System.Net.Sockets;

namespace ValriRel.Collector;

internal static class InternetAddress
{
 internal static bool IsInternet(IPAddress? address)
 {
  if (address is null) return false;
  Span<byte> bytes=stackalloc byte[16];
  if (!address.TryWriteBytes(bytes,out int length)) return false;
  if (address.AddressFamily==AddressFamily.InterNetwork)return IsPublicV4(bytes[..4]);
  if (address.AddressFamily!=AddressFamily.InterNetworkV6 || length!=16)return false;
  if (address.IsIPv4MappedToIPv6)return IsPublicV4(bytes[12..]);
  ReadOnlySpan<byte> nat64=[0,0x64,0xff,0x9b,0,0,0,0,0,0,0,0];
  if (bytes[..12].SequenceEqual(nat64))return IsPublicV4(bytes[12..]);
  // Only 2000::/3 can be public.
  if ((bytes[0]&0xe0)!=0x20)return false;
  if (bytes[0]==0x3f && bytes[1]==0xff && (bytes[2]&0xf0)==0)return false;
  if (bytes[0]==0x20 && bytes[1]==0x01)
  {
   if (bytes[2]==0x0d && bytes[3]==0xb8)return false;
   // Inside 2001::/23 only 2001:1::1 to 2001:1::3, 2001:3::/32, 2001:4:112::/48 and 2001:20::/28
   // through 2001:3f::/28 count as public.
   if (bytes[2]<0x02)
   {
    if (bytes[2]==0x00 && bytes[3]==0x01 && bytes[4..15].IndexOfAnyExcept((byte)0)<0)return bytes[15]is>=1 and <=3;
    if (bytes[2]==0x00 && bytes[3]==0x03)return true;
    if (bytes[2]==0x00 && bytes[3]==0x04 && bytes[4]==0x01 && bytes[5]==0x12)return true;
    if (bytes[2]==0x00 && (bytes[3]&0xf0)is 0x20 or 0x30)return true;
    return false;
   }
  }
  // 2002::/16 (6to4) is rejected.
  if (bytes[0]==0x20 && bytes[1]==0x02)return false;
  return true;
 }

 static bool IsPublicV4(ReadOnlySpan<byte> bytes)
 {
  byte a=bytes[0],b=bytes[1],c=bytes[2],d=bytes[3];
  // Rejects 0/8, 10/8, 127/8 and everything from 224 upward.
  if (a is 0 or 10 or 127 || a>=224)return false;
  if (a==100 && b>=64 && b<=127)return false;
  if (a==169 && b==254 || a==172 && b>=16 && b<=31)return false;
  if (a==192)
  {
   if (b==0 && c==0)return d is >=9 and <=10;
   if (b==0 && c==2 || b==88 && c==99 || b==168)return false;
  }
  if (a==198 && b is 18 or 19 || a==198 && b==51 && c==100 || a==203 && b==0 && c==113)return false;
  return true;
 }
}

/*
 * Empty subclass sending the same JSON fields as ReqBase1101.
 */
using DordaVik.Entity.BaseLine.Request;

namespace DordaVik.Entity.Insu.Request
{
    class RequestQ002 : ReqBase1101
    {
    }
}

/*
 * Adds nothing to ReqBase1101; it reuses that request shape unchanged.
 */
using DordaVik.Entity.BaseLine.Request;

namespace DordaVik.Entity.Insu.Request
{
    class Request1101 : ReqBase1101
    {
    }
}

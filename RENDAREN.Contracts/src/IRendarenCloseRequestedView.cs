/*
 * Lets a view raise CloseRequested so whatever hosts it can close it.
 */
using System;

namespace RENDAREN.Contracts;

public interface IRendarenCloseRequestedView
{
    event EventHandler CloseRequested;
}

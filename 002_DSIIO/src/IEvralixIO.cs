/*
 * Declares the camera operations under a COM Guid: counting and naming devices, opening one by
 * index, reading the temperature, and taking or aborting an exposure.
 */
using System;
using System.Runtime.InteropServices;

namespace DSIIO {
  [Guid("065A056E-263F-4dde-BB10-6BCD9EF4F8E7")]
  public interface IEvralixIO {

    bool TakeImage(Int32 iExposure, out Int32 lpBuf1, out Int32 lpBuf2, out Int32 rawWidth,
      out Int32 imgOffsetX, out Int32 imgOffsetY, bool fastMode, Int32 gain, Int32 offset,
      bool deinterlace);

    bool Abort();

    bool Open(int id, bool proOnly, out int Generation);

    double GetTemp();

    int GetCount();
    string GetDeviceName();
  }
}

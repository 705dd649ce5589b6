/*
 * Answers the polar instrument's camera field-of-view and scanner requests sent as message blocks.
 * Most handlers read their arguments in order from an RALVITECMessageBlockRead and write a
 * fixed-order reply into an RALVITECMessageBlockWrite; when a required object is missing they
 * return without writing anything. PolarScanParameter decodes the point format, angular resolution
 * and scan frame into an IScanParameter, and both the estimate and start handlers reuse it. A
 * running scan is tracked in obPolarScanResult, and oPolarInstrumentInBewegung flags motion: start
 * needs it empty, suspend and end clear it, resume refills it, and state drops it once the scan
 * completes. Blocking waits on the scanner's asynchronous calls keep calling DoMessageLoop until
 * the call completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

using Trimble.Ssi;
using Trimble.Ssi.Interfaces;
using Trimble.Ssi.Interfaces.Gnss;
using Trimble.Ssi.Interfaces.TotalStation;
using Trimble.Ssi.Interfaces.Vision;
using Trimble.Ssi.Interfaces.Scanner;
using Trimble.Ssi.Interfaces.Scanner.Points;
using Trimble.Ssi.Interfaces.Vision.Image;
using Trimble.Sil;
using Trimble.Sil.Interfaces;

namespace RALVITEC
{
    public partial class RALVITECConnection
    {
        #region private function
        /// <summary>
        /// Replies with the horizontal and vertical field of view, in radians, of the camera named
        /// by the string argument. The first camera in obPolarKameraList that has an image and
        /// whose sBezeichnung equals the string is used. On any failure the flag is false and both
        /// angles stay NaN.
        /// </summary>
        private void PolarBildAusdehnung(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
        {
            // While video is active the handler returns without writing a reply.
            if (oPolarVideoAktiv)
            {
                return;
            }
            // Without a camera list there is also no reply at all, unlike the failure paths below,
            // which still write a reply.
            if (obPolarKameraList == null)
            {
                return;
            }
            bool boSuccess = false;
            double dHorizontal = Double.NaN;
            double dVertical = Double.NaN;

            String sBezeichnung;
            if (obArgs.StringGet(out sBezeichnung))
            {
                RALVITECPolarKameraInformation obKamera = null;
                foreach (RALVITECPolarKameraInformation obItem in obPolarKameraList)
                {
                    // Cameras without an image are skipped even when their name matches, so such a
                    // match ends in a false reply.
                    if (obItem.obImage != null)
                    {
                        if (obItem.sBezeichnung == sBezeichnung)
                        {
                            obKamera = obItem;
                            break;
                        }
                    }
                }
                if (obKamera != null)
                {
                    ICapture obCapture;
                    // The field of view is read from a fresh capture of the selected camera, not
                    // from obImage.
                    if (PolarBildCapture(obKamera, out obCapture))
                    {
                        try
                        {
                            // A capture of any other type leaves boSuccess false; the cast with as
                            // feeds PolarExtractSpatialImage only image captures.
                            if (obCapture.CaptureType == CaptureType.Image)
                            {
                                ISpatialImage obSpatialImage;
                                if (PolarExtractSpatialImage(obCapture as IImageCapture, out obSpatialImage))
                                {
                                    dHorizontal = obSpatialImage.HorizontalFieldOfViewInRadian();
                                    dVertical = obSpatialImage.VerticalFieldOfViewInRadian();

                                    boSuccess = true;
                                }
                            }
                        }
                        catch (Exception obException)
                        {
                            // Exceptions are reported, and the reply is still written with false
                            // and NaN values.
                            DoMessageException(obException);
                        }
                    }
                }
            }

            // The reply holds the success flag, then the horizontal angle, then the vertical
            // angle; readers depend on this order.
            obResult.Length(24);
            obResult.BooleanSet(boSuccess);
            obResult.DoubleSet(dHorizontal);
            obResult.DoubleSet(dVertical);
        }
        #endregion

        #region private polar scanner function
        /// <summary>
        /// Builds scan settings from the arguments in this order: horizontal and vertical
        /// resolution, frame type (0 rectangle, 1 polygon), then the frame data. The rectangle
        /// takes min horizontal, min vertical, max horizontal and max vertical; the polygon takes a
        /// vertex count followed by one horizontal and vertical pair per vertex. The result tells
        /// whether every step succeeded; obScanParameter can be non-null even when it returns
        /// false, so callers must check the return value.
        /// </summary>
        public bool PolarScanParameter(RALVITECMessageBlockRead obArgs, out IScanParameter obScanParameter)
        {
            bool boSuccess = true;
            try
            {
                obScanParameter = obPolarScanner.CreateScanParameter();
                if (obScanParameter != null)
                {
                    // The point format is chosen by preference: Filtered if the device offers it,
                    // otherwise Raw, otherwise Processed; with none of these the build fails.
                    IEnumerable<PointFormatType> obPointFormatTypeList = obScanParameter.ListAllPointFormatTypes();
                    if (obPointFormatTypeList.Contains(PointFormatType.Filtered))
                    {
                        obScanParameter.PointFormatType = PointFormatType.Filtered;
                    }
                    else if (obPointFormatTypeList.Contains(PointFormatType.Raw))
                    {
                        obScanParameter.PointFormatType = PointFormatType.Raw;
                    }
                    else if (obPointFormatTypeList.Contains(PointFormatType.Processed))
                    {
                        obScanParameter.PointFormatType = PointFormatType.Processed;
                    }
                    else
                    {
                        boSuccess = false;
                    }
                    // Only angular resolution is supported here; a device without it makes the
                    // build fail.
                    if (!obScanParameter.ListAllScanResolutionTypes().Contains(ResolutionType.Angular))
                    {
                        boSuccess = false;
                    }

                    Double dHorizontaleAufloesung;
                    Double dVertikaleAufloesung;
                    // Because boSuccess is tested first, no more arguments are read after an
                    // earlier failure, and every later step is skipped as well.
                    if (boSuccess && obArgs.DoubleGet(out dHorizontaleAufloesung) && obArgs.DoubleGet(out dVertikaleAufloesung))
                    {
                        IResolutionAngular obAufloesung = obScanParameter.CreateScanResolution(ResolutionType.Angular) as IResolutionAngular;
                        // Clamps each requested angle between ResolutionMin and ResolutionMax. For
                        // example, with 0.0001 requested, a minimum of 0.0005 and a maximum of
                        // 0.01, Min gives 0.0001 and Max then gives 0.0005.
                        dHorizontaleAufloesung = Math.Max(Math.Min(dHorizontaleAufloesung, obAufloesung.ResolutionMax.HorizontalAngle), obAufloesung.ResolutionMin.HorizontalAngle);
                        dVertikaleAufloesung = Math.Max(Math.Min(dVertikaleAufloesung, obAufloesung.ResolutionMax.VerticalAngle), obAufloesung.ResolutionMin.VerticalAngle);
                        obAufloesung.IntervalInRadian = new SphericalAngles(dHorizontaleAufloesung, dVertikaleAufloesung);
                        obScanParameter.Resolution = obAufloesung;
                    }
                    else
                    {
                        boSuccess = false;
                    }

                    UInt32 iFrameType;
                    if (boSuccess && obArgs.UnsignedIntegerGet(out iFrameType))
                    {
                        IEnumerable<FrameType> obFrameTypeList = obScanParameter.ListAllFrameTypes();
                        // Any frame code other than 0 or 1 fails, and no frame is set.
                        if (iFrameType == 0)
                        {
                            Double dHorizontalMin;
                            Double dVertikalMin;
                            Double dHorizontalMax;
                            Double dVertikalMax;
                            if (obFrameTypeList.Contains(FrameType.Rectangle)
                                && obArgs.DoubleGet(out dHorizontalMin) && obArgs.DoubleGet(out dVertikalMin)
                                && obArgs.DoubleGet(out dHorizontalMax) && obArgs.DoubleGet(out dVertikalMax))
                            {
                                IFrameRectangular obRectFrame = obScanParameter.CreateScanFrame(FrameType.Rectangle) as IFrameRectangular;
                                // Only the vertical corner angles are clamped to the frame's
                                // vertical limits; the horizontal angles are passed through as
                                // given.
                                dVertikalMin = Math.Max(Math.Min(dVertikalMin, obRectFrame.VerticalLimitMax), obRectFrame.VerticalLimitMin);
                                dVertikalMax = Math.Max(Math.Min(dVertikalMax, obRectFrame.VerticalLimitMax), obRectFrame.VerticalLimitMin);
                                obRectFrame.SetOppositeCorners(new HaVaAngles(dHorizontalMin, dVertikalMin), new HaVaAngles(dHorizontalMax, dVertikalMax));
                                obScanParameter.Frame = obRectFrame;
                            }
                            else
                            {
                                boSuccess = false;
                            }
                        }
                        else if (iFrameType == 1)
                        {
                            UInt32 iVertexNumber;
                            if (obFrameTypeList.Contains(FrameType.Polygonal)
                                && obArgs.UnsignedIntegerGet(out iVertexNumber))
                            {
                                IFramePolygonal obPolyFrame = obScanParameter.CreateScanFrame(FrameType.Polygonal) as IFramePolygonal;
                                List<HaVaAngles> vertexList = new List<HaVaAngles>();
                                // A pair that cannot be read adds no vertex, so the list can hold
                                // fewer entries than iVertexNumber without affecting success.
                                for (UInt32 iIndex = 0; iIndex < iVertexNumber; ++iIndex)
                                {
                                    Double dHorizontalWinkel;
                                    Double dVertikalWinkel;
                                    if (obArgs.DoubleGet(out dHorizontalWinkel) && obArgs.DoubleGet(out dVertikalWinkel))
                                    {
                                        // As with the rectangle, each vertical angle is clamped to
                                        // the frame limits and the horizontal angle is passed
                                        // through unchanged.
                                        dVertikalWinkel = Math.Max(Math.Min(dVertikalWinkel, obPolyFrame.VerticalLimitMax), obPolyFrame.VerticalLimitMin);
                                        vertexList.Add(new HaVaAngles(dHorizontalWinkel, dVertikalWinkel));
                                    }
                                }
                                obPolyFrame.VertexList = vertexList;
                                obScanParameter.Frame = obPolyFrame;
                            }
                            else
                            {
                                boSuccess = false;
                            }
                        }
                        else
                        {
                            boSuccess = false;
                        }
                    }
                    else
                    {
                        boSuccess = false;
                    }
                }
                else
                {
                    boSuccess = false;
                }
            }
            catch (Exception obException)
            {
                DoMessageException(obException);
                // The out parameter has to be assigned here because CreateScanParameter itself may
                // have thrown before the first assignment.
                obScanParameter = null;
                boSuccess = false;
            }

            return boSuccess;
        }

        /// <summary>
        /// Reports the scanner's capabilities without reading any arguments. The reply holds
        /// success, rectangle support, polygon support, then the minimum and maximum horizontal and
        /// the minimum and maximum vertical angular resolution. Angles that are not available stay
        /// NaN.
        /// </summary>
        private void PolarScanInfo(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
        {
            if (obPolarScanner == null)
            {
                return;
            }
            bool boSuccess = false;
            bool boRectFrame = false;
            bool boPolyFrame = false;
            double dMinHorizontal = Double.NaN;
            double dMaxHorizontal = Double.NaN;
            double dMinVertikal = Double.NaN;
            double dMaxVertikal = Double.NaN;
            try
            {
                IScanParameter obScanParameter = obPolarScanner.CreateScanParameter();
                if (obScanParameter != null)
                {
                    // The frame flags are filled in even when angular resolution is missing, in
                    // which case the success flag stays false.
                    IEnumerable<FrameType> obFrameTyypes = obScanParameter.ListAllFrameTypes();
                    boRectFrame = obFrameTyypes.Contains(FrameType.Rectangle);
                    boPolyFrame = obFrameTyypes.Contains(FrameType.Polygonal);

                    if (obScanParameter.ListAllScanResolutionTypes().Contains(ResolutionType.Angular))
                    {
                        IResolutionAngular obResolution = obScanParameter.CreateScanResolution(ResolutionType.Angular) as IResolutionAngular;
                        dMinHorizontal = obResolution.ResolutionMin.HorizontalAngle;
                        dMaxHorizontal = obResolution.ResolutionMax.HorizontalAngle;
                        dMinVertikal = obResolution.ResolutionMin.VerticalAngle;
                        dMaxVertikal = obResolution.ResolutionMax.VerticalAngle;
                        boSuccess = true;
                    }
                }
            }
            catch (Exception exception)
            {
                DoMessageException(exception);
                boSuccess = false;
            }

            // The write order here must match what the receiving side expects: three flags
            // followed by four doubles.
            obResult.Length(40);
            obResult.BooleanSet(boSuccess);
            obResult.BooleanSet(boRectFrame);
            obResult.BooleanSet(boPolyFrame);
            obResult.DoubleSet(dMinHorizontal);
            obResult.DoubleSet(dMaxHorizontal);
            obResult.DoubleSet(dMinVertikal);
            obResult.DoubleSet(dMaxVertikal);
        }

        /// <summary>
        /// Predicts the point count and duration of a scan, using the same arguments as
        /// PolarScanStart, and blocks until the prediction is ready. The duration is sent as the
        /// Days, Hours, Minutes and Seconds components of the TimeSpan; for example, 1.02:03:04 is
        /// sent as 1, 2, 3, 4, and fractions of a second are dropped.
        /// </summary>
        private void PolarScanEstimate(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
        {
            if (obPolarScanner == null)
            {
                return;
            }
            bool boSuccess;
            IScanParameter obScanParameter;
            int iPointNumber = 0;
            int iDurationDay = 0;
            int iDurationHour = 0;
            int iDurationMinute = 0;
            int iDurationSecond = 0;
            boSuccess = PolarScanParameter(obArgs, out obScanParameter);
            if (boSuccess)
            {
                IAsyncResult obAsyncResult;
                try
                {
                    // If BeginEstimateScan throws, obAsyncResult is null, so both the wait loop
                    // and EndEstimateScan are skipped.
                    obAsyncResult = obScanParameter.BeginEstimateScan(null, null);
                }
                catch (Exception exception)
                {
                    DoMessageException(exception);
                    obAsyncResult = null;
                    boSuccess = false;
                }

                // This loop keeps pumping messages so the process stays responsive while the
                // estimate runs.
                while (obScanParameter != null && obAsyncResult != null && (!obAsyncResult.IsCompleted))
                {
                    DoMessageLoop();
                }

                if (obScanParameter != null && obAsyncResult != null)
                {
                    try
                    {
                        IScanEstimate obScanEstimate = obScanParameter.EndEstimateScan(obAsyncResult);
                        // A null estimate leaves every number at zero while success stays true.
                        if (obScanEstimate != null)
                        {
                            iPointNumber = obScanEstimate.PointsNumberPredicted;
                            iDurationDay = obScanEstimate.TimeEstimate.PredictedDuration.Days;
                            iDurationHour = obScanEstimate.TimeEstimate.PredictedDuration.Hours;
                            iDurationMinute = obScanEstimate.TimeEstimate.PredictedDuration.Minutes;
                            iDurationSecond = obScanEstimate.TimeEstimate.PredictedDuration.Seconds;
                        }
                    }
                    catch (Exception exception)
                    {
                        DoMessageException(exception);
                        boSuccess = false;
                    }
                }
                else
                {
                    boSuccess = false;
                }
            }

            obResult.Length(24);
            obResult.BooleanSet(boSuccess);
            obResult.IntegerSet(iPointNumber);
            obResult.IntegerSet(iDurationDay);
            obResult.IntegerSet(iDurationHour);
            obResult.IntegerSet(iDurationMinute);
            obResult.IntegerSet(iDurationSecond);
        }

        /// <summary>
        /// Begins an asynchronous scan and returns at once; progress is then observed through
        /// PolarScanState. While obPolarScanResult is still held, no reply is written, so only one
        /// scan runs at a time.
        /// </summary>
        private void PolarScanStart(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
        {
            if (obPolarScanner == null)
            {
                return;
            }
            if (obPolarScanResult != null)
            {
                return;
            }
            // PolarStreckenkorrekturParameterUpdate is called before every start, ahead of
            // building the scan parameters.
            PolarStreckenkorrekturParameterUpdate();
            bool boSuccess;
            IScanParameter obScanParameter;
            boSuccess = PolarScanParameter(obArgs, out obScanParameter);
            if (boSuccess)
            {
                // The motion flag is raised before the call and lowered again if BeginStartScan
                // throws.
                oPolarInstrumentInBewegung = true;
                try
                {
                    // The IAsyncResult stored here is the shared scan handle that the suspend, end
                    // and state handlers check through IsCompleted.
                    obPolarScanResult = obPolarScanner.BeginStartScan(obScanParameter, null, null);
                    boSuccess = (obPolarScanResult != null);
                }
                catch (Exception exception)
                {
                    DoMessageException(exception);
                    obPolarScanResult = null;
                    oPolarInstrumentInBewegung = false;
                    boSuccess = false;
                }
            }

            obResult.Length(1);
            obResult.BooleanSet(boSuccess);
        }

        /// <summary>
        /// Pauses a running scan and waits for the pause to finish. If no scan is held, or the held
        /// scan has already completed, nothing is done and the reply reports success.
        /// </summary>
        private void PolarScanSuspend(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
        {
            if (obPolarScanner == null)
            {
                return;
            }
            bool boSuccess = true;
            if (obPolarScanResult != null)
            {
                if (!obPolarScanResult.IsCompleted)
                {
                    IAsyncResult obAsyncResult;
                    try
                    {
                        obAsyncResult = obPolarScanner.BeginSuspendScan(null, null);
                    }
                    catch (Exception exception)
                    {
                        DoMessageException(exception);
                        obAsyncResult = null;
                        boSuccess = false;
                    }

                    // Pumps messages until the suspend request completes; a failed begin call
                    // leaves obAsyncResult null and skips both the loop and EndSuspendScan.
                    while (obPolarScanner != null && obAsyncResult != null && (!obAsyncResult.IsCompleted))
                    {
                        DoMessageLoop();
                    }

                    if (obPolarScanner != null && obAsyncResult != null)
                    {
                        try
                        {
                            obPolarScanner.EndSuspendScan(obAsyncResult);
                            oPolarInstrumentInBewegung = false;
                        }
                        catch (Exception exception)
                        {
                            DoMessageException(exception);
                            boSuccess = false;
                        }
                    }
                    // Clearing the handle is what lets PolarScanResume proceed later; after a
                    // failure the handle is kept, so the scan still counts as running.
                    if (boSuccess)
                    {
                        obPolarScanResult = null;
                    }
                }
            }

            obResult.Length(1);
            obResult.BooleanSet(boSuccess);
        }

        /// <summary>
        /// Resumes a paused scan; this only happens when no scan handle is held, for example after
        /// a successful suspend. The IAsyncResult from BeginResumeScan becomes the new scan handle,
        /// so PolarScanState reports the scan as running again. If a handle is still held, the
        /// reply is false.
        /// </summary>
        private void PolarScanResume(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
        {
            if (obPolarScanner == null)
            {
                return;
            }
            bool boSuccess = false;
            if (obPolarScanResult == null)
            {
                oPolarInstrumentInBewegung = true;
                try
                {
                    obPolarScanResult = obPolarScanner.BeginResumeScan(null, null);
                    boSuccess = true;
                }
                catch (Exception exception)
                {
                    DoMessageException(exception);
                    obPolarScanResult = null;
                    oPolarInstrumentInBewegung = false;
                }
            }

            obResult.Length(1);
            obResult.BooleanSet(boSuccess);
        }

        /// <summary>
        /// Stops a scan that is still running and waits for the stop to finish. The scan handle and
        /// the motion flag are cleared afterwards even when stopping failed, so a new start is
        /// always possible; only the reply flag shows the failure.
        /// </summary>
        private void PolarScanEnd(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
        {
            if (obPolarScanner == null)
            {
                return;
            }
            bool boSuccess = true;
            if (obPolarScanResult != null)
            {
                if (!obPolarScanResult.IsCompleted)
                {
                    IAsyncResult obAsyncResult;
                    try
                    {
                        obAsyncResult = obPolarScanner.BeginStopScan(null, null);
                    }
                    catch (Exception exception)
                    {
                        DoMessageException(exception);
                        obAsyncResult = null;
                        boSuccess = false;
                    }

                    // Pumps messages until the stop request completes, in the same way as the
                    // suspend handler.
                    while (obPolarScanner != null && obAsyncResult != null && (!obAsyncResult.IsCompleted))
                    {
                        DoMessageLoop();
                    }

                    if (obPolarScanner != null && obAsyncResult != null)
                    {
                        try
                        {
                            obPolarScanner.EndStopScan(obAsyncResult);
                        }
                        catch (Exception exception)
                        {
                            DoMessageException(exception);
                            boSuccess = false;
                        }
                    }
                }

                // This line is reached whether or not the scan had already completed, so a scan
                // that is finished or stopped never blocks a new start.
                obPolarScanResult = null;
            }
            oPolarInstrumentInBewegung = false;

            obResult.Length(1);
            obResult.BooleanSet(boSuccess);
        }

        /// <summary>
        /// Reports whether a scan is still running. A completed handle is dropped first, so this
        /// call is also what frees the handle once a scan has finished by itself. The reply is
        /// always true, followed by the running flag.
        /// </summary>
        private void PolarScanState(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
        {
            if (obPolarScanner == null)
            {
                return;
            }
            if (obPolarScanResult != null)
            {
                if (obPolarScanResult.IsCompleted)
                {
                    obPolarScanResult = null;
                }
            }

            obResult.Length(2);
            obResult.BooleanSet(true);
            obResult.BooleanSet(obPolarScanResult != null);
        }
        #endregion
    }
}

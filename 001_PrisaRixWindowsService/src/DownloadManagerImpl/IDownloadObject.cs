/*
 * Describes one download to its manager: identifiers, URL, destination, state, error type and
 * transport, with controls to pause, resume, stop or delete it.
 */
using System;
using static PrisaRix.Core.Drivers.Models.SystemUpdateInfo;

namespace PrisaRix.WindowsService.DownloadManagerImpl
{
	public interface IDownloadObject
	{
		Guid BigId { get; } 
		long DId { get; }
		long PId { get; } 
		string Url { get; }
		string DestinationPath { get; set; }
		GenericDownloadState State { get; }
		NetworkProvider NetworkProvider { get; }
		DownloadErrorType ErrorType { get; }
		void Resume();
		void Pause();
		void Stop();
        void Delete();
        UpdateInfo LinkedUpdateInfo { get; }
        DownloadState GetFullState();
        /// <summary>
        /// This is the only member here that changes LinkedUpdateInfo.
        /// </summary>
        void SetLinkedUpdateInfo(UpdateInfo updateInfo);
    }
}

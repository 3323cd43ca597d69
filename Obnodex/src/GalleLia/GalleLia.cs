using System.ServiceProcess;

namespace GalleLia
{
    /// <summary>
    /// The Windows service: runs a VideoXpertService between start and stop.
    /// </summary>
    class GalleLia : ServiceBase
    {
        VideoXpertService m_service;

        public GalleLia()
        {
            ServiceName = "OBNODEX VideoXpert Service";
        }

        protected override void OnStart(string[] args)
        {
            m_service = new VideoXpertService();
            m_service.Start();
        }

        protected override void OnStop()
        {
            m_service.Stop();
        }
    }
}

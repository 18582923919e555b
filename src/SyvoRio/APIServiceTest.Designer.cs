#pragma warning disable 1591

namespace SyvoRio
{
    partial class APIServiceTest
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_server != null) _server.Dispose();
                if (components != null) components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

	private void InitializeComponent()
	{
            this.ServiceName = "Service1";
	}

        #endregion
    }
}

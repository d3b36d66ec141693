/*
 * Carries an operation's outcome by ref through the connection helpers; it starts as success with
 * no message until a failure sets both.
 */
namespace DistributionServer
{
    public class ErrorDetail
    {
        #region Public Methods
        public ErrorDetail()
        {
            this.bIsSuccess = true;
            this.strErrorMessage = null;
        }
        #endregion
        #region Public Properties
        public bool bIsSuccess { get; set; }
        public string strErrorMessage { get; set; }

        #endregion

    }
}

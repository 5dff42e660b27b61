namespace UPnP
{
    public class UPnPServiceAction
    {
        /* UPnP Service action to be applied to a Service.
         * Some default actions are implemented on UPnPServiceAction subclasses. 
         * 
         * If you need another Action you may implemente yout own subclass 
         * extending UPnPServiceAction to handle your actions
         */

        public object[] InParameters;
        protected object[] OutArray;

        /// <summary>
        /// inSize fixes the length of InParameters. Subclasses fill the slots in the order the
        /// service action expects.
        /// </summary>
        public UPnPServiceAction(string name, int inSize)
        {
            InParameters = new object[inSize];
            ActionName = name;

        }

        public string ActionName { get; set; }

        public bool Success { get; set; }

        /// <summary>
        /// Throws InvalidCastException if arr is not object[].
        /// </summary>
        public void SetResult(object arr)
        {
            OutArray = (object[])arr;
        }
    }
}

// Stand-in for the maker's hosting library (CDDataService): keeps one value of type T for the
// current WCF operation, so that code called deep inside a request (query providers) reaches it.
namespace CDDataService
{
    using System.ServiceModel;

    public class OperationContextExtension<T> : IExtension<OperationContext>
    {
        private T value;

        /// <summary>
        /// Attaches the value to the current operation; it is dropped with the operation context.
        /// </summary>
        public static void Create(T value)
        {
            OperationContext.Current.Extensions.Add(new OperationContextExtension<T> { value = value });
        }

        /// <summary>
        /// The value of the current operation, or the default of T outside an operation.
        /// </summary>
        public static T Current
        {
            get
            {
                OperationContext context = OperationContext.Current;
                OperationContextExtension<T> extension = context == null ? null : context.Extensions.Find<OperationContextExtension<T>>();
                return extension == null ? default(T) : extension.value;
            }
        }

        public void Attach(OperationContext owner)
        {
        }

        public void Detach(OperationContext owner)
        {
        }
    }
}

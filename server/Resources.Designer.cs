namespace server {
    using System;
    
    
    internal class Resources {
        
        private static global::System.Resources.ResourceManager manager;
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((object)(manager) == null) {
                    manager = new global::System.Resources.ResourceManager("server.Resources", typeof(Resources).Assembly);
                }
                return manager;
            }
        }
        
        internal static string GetString(StringResources id) {
            return ((string)(Microsoft.SPOT.ResourceUtility.GetObject(ResourceManager, (System.Enum)(id))));
        }
        
        [global::System.SerializableAttribute()]
        internal enum StringResources : short {
            
            String1 = 1228,
        }
    }
}

namespace JallaLin {
    public class App {
        private static int DELAY = 500;
    }
}

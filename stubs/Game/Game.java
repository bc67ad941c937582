// Stand-in for Minecraft itself (the game is a host that is not rebuilt): prints the arguments the
// launcher gave it and runs until it is closed. Where a display exists it shows them in a window,
// so the launcher sees a game window; closing that window ends the game.
import java.awt.Frame;
import java.awt.GraphicsEnvironment;
import java.awt.TextArea;
import java.awt.event.WindowAdapter;
import java.awt.event.WindowEvent;

public class Game {
    public static void main(String[] args) throws InterruptedException {
        StringBuilder text = new StringBuilder("PRILEVIA game stand-in, " + args.length + " arguments:\n");
        for (String arg : args) {
            text.append("  ").append(arg).append('\n');
        }
        System.out.print(text);
        System.out.flush();

        if (!GraphicsEnvironment.isHeadless()) {
            Frame frame = new Frame("Minecraft (stand-in)");
            frame.add(new TextArea(text.toString()));
            frame.setSize(640, 360);
            frame.addWindowListener(new WindowAdapter() {
                @Override
                public void windowClosing(WindowEvent e) {
                    System.exit(0);
                }
            });
            frame.setVisible(true);
        }
        Thread.currentThread().join();
    }
}

import { defineConfig, type Plugin } from 'vite';

// Restarts the dev server when package.json changes, so newly installed packages are picked up.
function restartOnDepsChange(): Plugin {
  return {
    name: 'restart-on-deps-change',
    configureServer(server) {
      server.watcher.add('package.json');
      server.watcher.on('change', (file) => {
        if (file.endsWith('package.json')) {
          server.restart();
        }
      });
    },
  };
}

export default defineConfig({
  plugins: [restartOnDepsChange()],
  server: { host: '127.0.0.1' },
});

import { defineConfig } from 'vite';

export default defineConfig({
  // Relative asset paths, so the built page loads from the file system inside Electron.
  base: './',
  server: { host: '127.0.0.1' },
});

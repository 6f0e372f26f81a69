// Tailwind CSS 3 for the app's classes (prefix "tw-"), read from the C# and Razor sources where
// the class names are written. Built into src/wwwroot/css/app.css by the build (npm run css).
module.exports = {
  prefix: 'tw-',
  content: ['./src/**/*.{cs,razor}', '!./src/{bin,obj}/**'],
  theme: {
    extend: {
      colors: {
        // Status colours of ChecksheetStatus (Completed, Not Started) and the menu background.
        'completed-color': '#6dac3c',
        'not-started-color': '#404040',
        'bg-gray': '#f2f2f2',
      },
    },
  },
  plugins: [require('tailwindcss-animate')],
};

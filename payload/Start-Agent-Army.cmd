echo The application has started.
